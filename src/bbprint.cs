/*
 * Sends raw bytes read from standard input to a Windows spooler printer or a COM port, or lists
 * the available printers and COM ports as JSON on standard output. Main picks the mode from the
 * arguments. The print path opens the printer, refuses it if its status shows a fault, writes one
 * RAW job, then rereads that job's status and deletes the job if it reports a fault. The serial
 * path writes directly to the port under a write timeout. Expected problems surface as
 * PrintFailure messages on standard error with a distinct exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class BbPrint {
  const int PRINTER_ENUM_LOCAL = 0x2;
  const int PRINTER_ENUM_CONNECTIONS = 0x4;
  const int JOB_CONTROL_DELETE = 5;
  const uint GENERIC_WRITE = 0x40000000;
  const uint OPEN_EXISTING = 3;
  /// <summary>
  /// Anchored and case-insensitive: "com7" and "COM255" match, "COM1234" and "COM" do not.
  /// SendSerial and ComPortsJson both rely on it, and the sort in ComPortsJson depends on
  /// everything after the first three characters being digits.
  /// </summary>
  static readonly Regex ComPort = new Regex(@"^COM\d{1,3}$", RegexOptions.IgnoreCase);

  [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool ClosePrinter(IntPtr handle);
  [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern int StartDocPrinter(IntPtr handle, int level, [In] DOC_INFO_1 doc);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool EndDocPrinter(IntPtr handle);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool StartPagePrinter(IntPtr handle);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool EndPagePrinter(IntPtr handle);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool WritePrinter(IntPtr handle, byte[] buf, int count, out int written);
  [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool EnumPrinters(int flags, string name, int level, IntPtr buf, int size, out int needed, out int returned);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool GetPrinter(IntPtr handle, int level, IntPtr buf, int size, out int needed);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool GetJob(IntPtr handle, int jobId, int level, IntPtr buf, int size, out int needed);
  [DllImport("winspool.drv", SetLastError = true)]
  static extern bool SetJob(IntPtr handle, int jobId, int level, IntPtr buf, int command);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool SetCommTimeouts(SafeFileHandle handle, ref COMMTIMEOUTS timeouts);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool WriteFile(SafeFileHandle handle, byte[] buf, int count, out int written, IntPtr overlapped);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool FlushFileBuffers(SafeFileHandle handle);

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  class DOC_INFO_1 {
    public string pDocName;
    public string pOutputFile;
    public string pDatatype;
  }

  class PrintFailure : Exception {
    public PrintFailure(string message) : base(message) { }
  }

  struct COMMTIMEOUTS {
    public uint ReadIntervalTimeout;
    public uint ReadTotalTimeoutMultiplier;
    public uint ReadTotalTimeoutConstant;
    public uint WriteTotalTimeoutMultiplier;
    public uint WriteTotalTimeoutConstant;
  }

  /// <summary>
  /// Field order follows the level-4 printer enumeration record; only the name pointer is read, and
  /// the struct's marshalled size is the stride between records in the buffer.
  /// </summary>
  struct PRINTER_INFO_4 {
    public IntPtr pPrinterName;
    public IntPtr pServerName;
    public int Attributes;
  }

  /// <summary>
  /// Exit codes are 0 on success, 64 for bad usage, 2 for a PrintFailure and 1 for any other
  /// exception. Argument counts must match exactly, so "print a b" falls through to usage.
  /// </summary>
  static int Main(string[] args) {
    try {
      string mode = args.Length > 0 ? args[0] : "";
      if (mode == "printers" && args.Length == 1) {
        Emit(Console.OpenStandardOutput(), PrintersJson());
        return 0;
      }
      if (mode == "comports" && args.Length == 1) {
        Emit(Console.OpenStandardOutput(), ComPortsJson());
        return 0;
      }
      if (mode == "print" && args.Length == 2) {
        SendWindows(args[1], ReadStdin());
        return 0;
      }
      if (mode == "serial" && args.Length == 2) {
        SendSerial(args[1], ReadStdin());
        return 0;
      }
      Emit(Console.OpenStandardError(), "Usage: bbprint printers | comports | print <name> | serial <COMn>\n");
      return 64;
    } catch (PrintFailure problem) {
      Emit(Console.OpenStandardError(), problem.Message + "\n");
      return 2;
    } catch (Exception problem) {
      Emit(Console.OpenStandardError(), problem.GetType().Name + ": " + problem.Message + "\n");
      return 1;
    }
  }

  static void Emit(Stream stream, string text) {
    // UTF-8 without a byte-order mark, so JSON consumers get no leading marker bytes.
    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
    stream.Write(bytes, 0, bytes.Length);
    stream.Flush();
  }

  /// <summary>
  /// Buffers the whole of standard input in memory until end of stream; an empty input yields a
  /// zero-length array.
  /// </summary>
  static byte[] ReadStdin() {
    using (Stream stdin = Console.OpenStandardInput()) {
      using (MemoryStream data = new MemoryStream()) {
        byte[] chunk = new byte[8192];
        int read;
        while ((read = stdin.Read(chunk, 0, chunk.Length)) > 0) {
          data.Write(chunk, 0, read);
        }
        return data.ToArray();
      }
    }
  }

  static void SendWindows(string printerName, byte[] bytes) {
    IntPtr handle;
    if (!OpenPrinter(printerName, out handle, IntPtr.Zero)) {
      throw new PrintFailure("Windows printer \"" + printerName + "\" not found");
    }
    try {
      string printerFault = PrinterFault(ReadPrinterStatus(handle));
      if (printerFault != null) {
        throw new PrintFailure("Windows printer \"" + printerName + "\" is " + printerFault);
      }
      DOC_INFO_1 doc = new DOC_INFO_1();
      doc.pDocName = "BillingZalrinor";
      doc.pOutputFile = null;
      doc.pDatatype = "RAW";
      // A RAW datatype makes the spooler pass the bytes through unchanged; a return of 0 means no
      // job was created.
      int jobId = StartDocPrinter(handle, 1, doc);
      if (jobId == 0) {
        throw new PrintFailure("Windows printer \"" + printerName + "\" is not ready");
      }
      try {
        StartPagePrinter(handle);
        int written;
        bool ok = WritePrinter(handle, bytes, bytes.Length, out written);
        // The page is closed before the write result is checked, so a failed write still leaves
        // the page and, through the finally, the document ended.
        EndPagePrinter(handle);
        if (!ok || written != bytes.Length) {
          throw new PrintFailure("Windows printer \"" + printerName + "\" did not take the job");
        }
      } finally {
        EndDocPrinter(handle);
      }
      // The job status is read only after EndDocPrinter so it reflects the submitted job; a
      // faulted job is deleted so it does not stay queued and print later.
      string jobFault = JobFault(ReadJobStatus(handle, jobId));
      if (jobFault != null) {
        SetJob(handle, jobId, 0, IntPtr.Zero, JOB_CONTROL_DELETE);
        throw new PrintFailure("Windows printer \"" + printerName + "\" is " + jobFault);
      }
    } finally {
      ClosePrinter(handle);
    }
  }

  /// <summary>
  /// Level 6 returns a single 32-bit status word. The first call only reports the needed size, and
  /// any size or read failure yields 0, which PrinterFault treats as no fault.
  /// </summary>
  static int ReadPrinterStatus(IntPtr handle) {
    int needed;
    GetPrinter(handle, 6, IntPtr.Zero, 0, out needed);
    if (needed < 4) return 0;
    IntPtr buf = Marshal.AllocHGlobal(needed);
    try {
      if (!GetPrinter(handle, 6, buf, needed, out needed)) return 0;
      return Marshal.ReadInt32(buf);
    } finally {
      Marshal.FreeHGlobal(buf);
    }
  }

  /// <summary>
  /// Returns -1 when the job cannot be read, which JobFault treats as no fault. The status sits
  /// after a 4-byte id padded to pointer alignment and six pointer fields: on 64-bit, 4 pads to 8,
  /// plus 48 gives offset 56; on 32-bit, 4 plus 24 gives 28.
  /// </summary>
  static int ReadJobStatus(IntPtr handle, int jobId) {
    int needed;
    GetJob(handle, jobId, 1, IntPtr.Zero, 0, out needed);
    if (needed < 8) return -1;
    IntPtr buf = Marshal.AllocHGlobal(needed);
    try {
      if (!GetJob(handle, jobId, 1, buf, needed, out needed)) return -1;
      int pos = 4;
      if (pos % IntPtr.Size != 0) pos += IntPtr.Size - pos % IntPtr.Size;
      pos += 6 * IntPtr.Size;
      // Guards against a buffer too short to hold the status at the computed offset.
      if (pos + 4 > needed) return -1;
      return Marshal.ReadInt32(buf, pos);
    } finally {
      Marshal.FreeHGlobal(buf);
    }
  }

  /// <summary>
  /// Checks run in a fixed order, so the first matching bit decides: status 0x11 reports "out of
  /// paper", not "paused". Unrecognised bits return null and printing proceeds.
  /// </summary>
  static string PrinterFault(int status) {
    if (status == 0) return null;
    if ((status & 0x00000010) != 0) return "out of paper";
    if ((status & 0x00000001) != 0) return "paused";
    if ((status & 0x00000080) != 0) return "offline";
    // The mask covers two bits; either one alone reports "not ready".
    if ((status & 0x0000000a) != 0) return "not ready";
    return null;
  }

  /// <summary>
  /// Uses the job-status bit values, which differ from the printer-status values above, with the
  /// same first-match precedence.
  /// </summary>
  static string JobFault(int status) {
    if (status < 0) return null;
    if ((status & 0x00000040) != 0) return "out of paper";
    if ((status & 0x00000001) != 0) return "paused";
    if ((status & 0x00000020) != 0) return "offline";
    if ((status & 0x00000602) != 0) return "not ready";
    return null;
  }

  static void SendSerial(string port, byte[] bytes) {
    if (!ComPort.IsMatch(port)) {
      throw new PrintFailure("Not a COM port: " + port);
    }
    port = port.ToUpperInvariant();
    // Empty input returns without opening the port, so nothing is sent and no port error can
    // occur.
    if (bytes.Length == 0) return;
    // Share mode 0 opens the port exclusively, so a port held by another process gives an invalid
    // handle and the "in use" message.
    using (SafeFileHandle handle = CreateFile(@"\\.\" + port, GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero)) {
      if (handle.IsInvalid) {
        throw new PrintFailure("Printer on " + port + " is off, out of range or in use");
      }
      COMMTIMEOUTS timeouts = new COMMTIMEOUTS();
      // Total write timeout is 10000 ms plus 2 ms per byte; a 1000-byte job gets 12000 ms. Read
      // timeouts stay zero because nothing is read.
      timeouts.WriteTotalTimeoutConstant = 10000;
      timeouts.WriteTotalTimeoutMultiplier = 2;
      SetCommTimeouts(handle, ref timeouts);
      int written;
      if (!WriteFile(handle, bytes, bytes.Length, out written, IntPtr.Zero) || written != bytes.Length) {
        throw new PrintFailure("Printer on " + port + " stopped responding");
      }
      // Waits for buffered bytes to leave the driver before the handle closes.
      FlushFileBuffers(handle);
    }
  }

  static string PrintersJson() {
    int needed;
    int returned;
    // The first call passes no buffer only to learn the required size; local printers and network
    // connections are both included.
    EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, IntPtr.Zero, 0, out needed, out returned);
    List<string> names = new List<string>();
    if (needed > 0) {
      IntPtr buf = Marshal.AllocHGlobal(needed);
      try {
        if (EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, buf, needed, out needed, out returned)) {
          int stride = Marshal.SizeOf(typeof(PRINTER_INFO_4));
          for (int i = 0; i < returned; i++) {
            // Records are laid out back to back, so record i starts at i times the struct size;
            // 64-bit arithmetic keeps the address intact on either pointer width.
            PRINTER_INFO_4 info = (PRINTER_INFO_4)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * stride), typeof(PRINTER_INFO_4));
            string name = Marshal.PtrToStringUni(info.pPrinterName);
            if (!String.IsNullOrEmpty(name)) names.Add(name);
          }
        }
      } finally {
        Marshal.FreeHGlobal(buf);
      }
    }
    StringBuilder sb = new StringBuilder("[");
    for (int n = 0; n < names.Count; n++) {
      if (n > 0) sb.Append(',');
      sb.Append(Json(names[n]));
    }
    return sb.Append(']').ToString();
  }

  static string ComPortsJson() {
    List<KeyValuePair<string, bool>> found = new List<KeyValuePair<string, bool>>();
    // Each value under this key names a serial device and holds its port name as data; a missing
    // key yields an empty list.
    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM")) {
      if (key != null) {
        foreach (string valueName in key.GetValueNames()) {
          // Non-string data becomes empty and fails the regex. Embedded NULs and whitespace are
          // stripped before matching.
          string port = ((key.GetValue(valueName) as string) ?? "").Replace("\0", "").Trim();
          if (ComPort.IsMatch(port)) {
            // Ports whose device value name contains "BthModem" are flagged as Bluetooth.
            // Duplicate port names are kept as separate entries.
            found.Add(new KeyValuePair<string, bool>(port.ToUpperInvariant(), valueName.Contains("BthModem")));
          }
        }
      }
    }
    // Sorts by port number, so COM2 comes before COM10 where a string sort would reverse them; the
    // regex guarantees Substring(3) parses.
    found.Sort(delegate (KeyValuePair<string, bool> a, KeyValuePair<string, bool> b) {
      return Int32.Parse(a.Key.Substring(3)).CompareTo(Int32.Parse(b.Key.Substring(3)));
    });
    StringBuilder sb = new StringBuilder("[");
    for (int n = 0; n < found.Count; n++) {
      if (n > 0) sb.Append(',');
      sb.Append("{\"port\":").Append(Json(found[n].Key)).Append(",\"bluetooth\":").Append(found[n].Value ? "true" : "false").Append('}');
    }
    return sb.Append(']').ToString();
  }

  static string Json(string s) {
    StringBuilder sb = new StringBuilder("\"");
    foreach (char c in s) {
      if (c == '"') sb.Append("\\\"");
      else if (c == '\\') sb.Append("\\\\");
      else if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4"));
      else sb.Append(c);
    }
    return sb.Append('"').ToString();
  }
}
