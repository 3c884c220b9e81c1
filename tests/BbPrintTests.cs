/*
 * Tests the bbprint command line by running it under mono with bytes piped to standard input, and
 * checking its exit code, standard output and standard error. Run is the one entry point every
 * test uses. Each test makes fresh temporary folders and passes one to the program through an
 * environment variable, so no test shares state with another. The folders hold fake registry
 * values, spooler printer folders with status files, or port files that the program reads and
 * writes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using Result = (int Code, string Out, string Err);

public class BbPrintTests {
  /// <summary>
  /// The path comes from assembly metadata keyed "bbprint.exe"; First throws if the test assembly
  /// carries no such entry, so every test fails before running.
  /// </summary>
  static readonly string Exe = typeof(BbPrintTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "bbprint.exe").Value;
  static readonly byte[] Receipt = { 0x1b, 0x40, (byte)'T', (byte)'o', (byte)'t', (byte)'a', (byte)'l', 0x00, 0xff, 0x0a };

  // Runs bbprint.exe under mono as the billing program does: arguments, bytes on standard input and
  // the folder a stand-in works on go in; the exit code, standard output and standard error come out.
  static Result Run(string variable, string folder, byte[] input, params string[] args) {
    ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(Exe);
    foreach (string arg in args) start.ArgumentList.Add(arg);
    // With no variable name the child just inherits the test's environment, which the usage tests
    // rely on.
    if (variable != null) start.Environment[variable] = folder;
    using (Process process = Process.Start(start)) {
      // Both output streams start draining before standard input is written, so a child that fills
      // a pipe while input is still arriving cannot deadlock the test.
      Task<string> output = process.StandardOutput.ReadToEndAsync();
      Task<string> error = process.StandardError.ReadToEndAsync();
      process.StandardInput.BaseStream.Write(input, 0, input.Length);
      // Closing standard input is what lets the program see end of input; without it a program
      // reading to the end would wait forever.
      process.StandardInput.Close();
      process.WaitForExit();
      return (process.ExitCode, output.Result, error.Result);
    }
  }

  static string TempDir() {
    return Directory.CreateTempSubdirectory().FullName;
  }

  [Fact]
  public void BadArgumentsPrintUsage() {
    foreach (string[] args in new string[][] { new string[0], new string[] { "scan" }, new string[] { "printers", "extra" } }) {
      Result result = Run(null, null, new byte[0], args);
      Assert.Equal(64, result.Code);
      Assert.Equal("Usage: bbprint printers | comports | print <name> | serial <COMn>\n", result.Err);
    }
  }

  [Fact]
  public void ComportsListsRegistryPortsInNumberOrder() {
    string registry = TempDir();
    // The folder path copies the registry key path, and values.xml holds that key's values.
    string key = Path.Combine(registry, "LocalMachine", "hardware", "devicemap", "serialcomm");
    Directory.CreateDirectory(key);
    File.WriteAllText(Path.Combine(key, "values.xml"), """
      <values>
        <value name="\Device\BthModem0" type="string">COM10</value>
        <value name="\Device\Serial1" type="string"> com9 </value>
        <value name="\Device\Serial0" type="string">COM3</value>
        <value name="\Device\Parallel0" type="string">LPT1</value>
      </values>
      """);
    // The expected output shows the rules: " com9 " is trimmed and upper-cased, LPT1 is dropped,
    // and ports sort by number, so COM10 comes after COM9 rather than before COM3 as plain text
    // order would put it. Only the BthModem entry is marked bluetooth.
    Assert.Equal("""[{"port":"COM3","bluetooth":false},{"port":"COM9","bluetooth":false},{"port":"COM10","bluetooth":true}]""",
      Run("MONO_REGISTRY_PATH", registry, new byte[0], "comports").Out);
    Assert.Equal("[]", Run("MONO_REGISTRY_PATH", TempDir(), new byte[0], "comports").Out);
  }

  [Fact]
  public void PrintersListsSpoolerPrinters() {
    string spool = TempDir();
    Directory.CreateDirectory(Path.Combine(spool, "Kasse Süd"));
    Directory.CreateDirectory(Path.Combine(spool, "Receipt"));
    Assert.Equal("""["Kasse S\u00fcd","Receipt"]""", Run("WINSPOOL_DIR", spool, new byte[0], "printers").Out);
    Assert.Equal("[]", Run("WINSPOOL_DIR", TempDir(), new byte[0], "printers").Out);
  }

  [Fact]
  public void PrintSendsReceiptUnchanged() {
    string spool = TempDir();
    string printer = Directory.CreateDirectory(Path.Combine(spool, "Receipt")).FullName;
    Assert.Equal(0, Run("WINSPOOL_DIR", spool, Receipt, "print", "Receipt").Code);
    // Single also proves that exactly one job file was written, holding the input byte for byte.
    Assert.Equal(Receipt, File.ReadAllBytes(Assert.Single(Directory.GetFiles(printer))));
  }

  // Each status, written to the printer's status file, fails the print with its fault and leaves no
  // job behind.
  static void AssertFaults(string statusFile, Dictionary<int, string> faults) {
    string spool = TempDir();
    string status = Path.Combine(Directory.CreateDirectory(Path.Combine(spool, "Receipt")).FullName, statusFile);
    foreach (KeyValuePair<int, string> fault in faults) {
      // The status file is overwritten for each case, so each run sees only that one value.
      File.WriteAllText(status, fault.Key.ToString());
      Result result = Run("WINSPOOL_DIR", spool, Receipt, "print", "Receipt");
      Assert.Equal(2, result.Code);
      Assert.Equal("Windows printer \"Receipt\" is " + fault.Value + "\n", result.Err);
      // Only the status file may remain in the printer folder, which proves the job file was
      // removed.
      Assert.Equal(new string[] { status }, Directory.GetFiles(Path.GetDirectoryName(status)));
    }
  }

  [Fact]
  public void PrinterFaultsStopThePrint() {
    // Windows printer status bits; where several are set, the most specific fault is named.
    AssertFaults("status", new Dictionary<int, string> {
      { 0x10, "out of paper" }, { 0x1, "paused" }, { 0x80, "offline" }, { 0x2, "not ready" },
      { 0x93, "out of paper" }, { 0x83, "paused" }, { 0x82, "offline" } });
    Result result = Run("WINSPOOL_DIR", TempDir(), Receipt, "print", "Missing");
    Assert.Equal(2, result.Code);
    Assert.Equal("Windows printer \"Missing\" not found\n", result.Err);
  }

  [Fact]
  public void FaultedJobIsDeleted() {
    // Windows job status bits, named in the same order as the printer's.
    AssertFaults("jobstatus", new Dictionary<int, string> {
      { 0x40, "out of paper" }, { 0x1, "paused" }, { 0x20, "offline" }, { 0x400, "not ready" }, { 0x61, "out of paper" } });
  }

  [Fact]
  public void SerialSendsReceiptToPort() {
    string ports = TempDir();
    string port = Path.Combine(ports, "COM3");
    File.WriteAllBytes(port, new byte[0]);
    // The lower-case "com3" still reaches the file named COM3, so port names match without regard
    // to case.
    Assert.Equal(0, Run("COMPORT_DIR", ports, Receipt, "serial", "com3").Code);
    Assert.Equal(Receipt, File.ReadAllBytes(port));
    // Empty input opens no port, so even one that is not there succeeds.
    Assert.Equal(0, Run("COMPORT_DIR", ports, new byte[0], "serial", "COM4").Code);
  }

  [Fact]
  public void SerialFaultsAreReported() {
    string ports = TempDir();
    // Writes to the full device fail, as to a printer that stopped responding.
    File.CreateSymbolicLink(Path.Combine(ports, "COM5"), "/dev/full");
    Dictionary<string, string> faults = new Dictionary<string, string> {
      { "LPT1", "Not a COM port: LPT1" }, { "COM4", "Printer on COM4 is off, out of range or in use" },
      { "COM5", "Printer on COM5 stopped responding" } };
    foreach (KeyValuePair<string, string> fault in faults) {
      Result result = Run("COMPORT_DIR", ports, Receipt, "serial", fault.Key);
      Assert.Equal(2, result.Code);
      Assert.Equal(fault.Value + "\n", result.Err);
    }
  }
}
