/*
 * Drives one serial-connected device model: it sends text commands with a fixed prefix, feeds a
 * configuration file to the device one line per reply, and loads firmware by handing the port to
 * an external loader program. Uploading closes the port, starts a loader chosen by file extension
 * and marks the device busy. The loader's exit event reports the result, clears the busy flag and
 * reopens the port. IsBusy is the flag that both the upload and configuration paths set and clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Windows;

namespace Pelvotra.Core
{
  public sealed class ConnectedT22 : ConnectedPelvotraDeviceBase
  {
    private const int BUFF_SIZE = 4096;

    /// <summary>
    /// Maps an upper-case file extension, dot included, to the builder of the loader's start info;
    /// UploadFile rejects any extension not listed here.
    /// </summary>
    private readonly Dictionary<string, Func<string, ProcessStartInfo>> 
      _uploadStartInfo;

    /// <summary>
    /// One Process object is reused for every upload; its Exited handler is attached once here and
    /// removed in Dispose.
    /// </summary>
    private Process _loaderProcess;
    private byte[] _readBuffer;
    private int _readSize;
    private int _bytesRead;

    /// <summary>
    /// Holds the non-blank configuration lines still to be sent; each line leaves the queue only as
    /// it is sent.
    /// </summary>
    private Queue<string> _configQueue = new Queue<string>();

    #region Constructor
    public ConnectedT22(string portName)
      :base(portName)
    {
      _loaderProcess = new Process();
      // Exited is raised only when this is true, and the port is reopened only from that handler.
      _loaderProcess.EnableRaisingEvents = true;
      _loaderProcess.Exited += LoaderProcessExited;
      _readBuffer = new byte[BUFF_SIZE];
      _readSize = 0;
      _bytesRead = 0;

      _uploadStartInfo = new Dictionary<string, Func<string, ProcessStartInfo>>
      { { ".BIN", GetBINStartInfo }
      , { ".FLS", GetFLSStartInfo }
      , { ".LF" , GetLFStartInfo } };
    }
    #endregion

    #region Properties
    public override string Model
    {
      get { return "T22"; }
    }
    public override double ReceivePercentage { get { return 0.0; } set { } }

    public override double SendPercentage { get { return 0.0; } set { } }
    #endregion
    #region Methods
    public override void UploadFile(string filePath)
    {
      Func<string, ProcessStartInfo> psInfo;
      // GetExtension keeps the dot, so "fw.bin" gives ".bin", which is upper-cased to ".BIN" to
      // match the keys.
      if(_uploadStartInfo.TryGetValue(Path.GetExtension(filePath).ToUpperInvariant(),
        out psInfo))
      {
        _loaderProcess.StartInfo = psInfo(filePath);
        // The loader is given this port by name, so the port is released before the loader starts.
        if(Port.IsOpen) Port.Close();
        IsBusy = true;
        try
        {
          _loaderProcess.Start();
        }
        catch(System.ComponentModel.Win32Exception ex)
        {
          // A loader that cannot start never exits: the load fails here and the port reopens.
          Response += "Loading Failed!" + Environment.NewLine + ex.Message + Environment.NewLine;
          IsBusy = false;
          Port.Open();
          return;
        }
        Response += "Loading file: " + filePath + " to Pelvotra on: " + PortName + Environment.NewLine;
      }
      else
        throw new ArgumentException("Unsupported File Type!", "filePath");
    }

    public override void SendCommand(string command, bool echoCommand, bool echoResponse)
    {
      // The command is echoed to Response without its prefix, and the base call always asks for
      // both echoes, whatever the two flags say.
      Response += command + ">" + Environment.NewLine;
      base.SendCommand("$PFST," + command, true, true);
    }

    public override void GetLogs(string folderPath)
    {
      throw new NotImplementedException();
    }

    public override void GetLogs(string folderPath, string[] logCommands)
    {
      throw new NotImplementedException();
    }

    public override void LoadConfiguration(string filePath)
    {
      using(TextReader tr = new StreamReader(filePath))
      {
        string line;

        while((line = tr.ReadLine()) != null)
        {
          // Lines of only whitespace are dropped; the lines that are kept are queued untrimmed.
          if(!string.IsNullOrWhiteSpace(line.Trim()))
            _configQueue.Enqueue(line);
        }
      }

      // The first line is sent here; PortDataReceived sends the rest, one after each reply.
      // An empty or all-blank file leaves the queue empty, and there is nothing to send.
      if(_configQueue.Count == 0) return;
      IsBusy = true;
      SendCommand(_configQueue.Dequeue(), true, true);
    }

    #endregion

    #region Properties
    public override bool IsLD
    {
      get { throw new NotImplementedException(); }
      set { throw new NotImplementedException(); }
    }
    #endregion
    #region Dispose & Finalize
    protected override void Dispose(bool disposing)
    {
      if(disposing)
      {
        _loaderProcess.Exited -= LoaderProcessExited;
        // The handler is detached before the process is released, so it is not called on this
        // object afterwards.
        _loaderProcess.Dispose();
        _loaderProcess = null;
      }

      base.Dispose(disposing);
    }
    #endregion
    #region Helper Methods
    protected override void PortDataReceived(object sender,
      System.IO.Ports.SerialDataReceivedEventArgs e)
    {
      // This reads only what has arrived so far, so one reply may span several events. The buffer
      // grows to take more than it holds.
      _readSize = Port.BytesToRead;
      // If 5000 bytes are waiting, the 4096-byte buffer is replaced by one of 5000 bytes, and it
      // keeps that size for later reads.
      if(_readSize > _readBuffer.Length) _readBuffer = new byte[_readSize];
      _bytesRead = Port.Read(_readBuffer, 0, _readSize);

      CommandResponse(_readBuffer,_bytesRead, true);

      // The port is closed while a loader runs, so a busy device here is loading a configuration:
      // a whole reply line lets the next queued line go, and the reply to the last one ends it.
      if(IsBusy && _bytesRead > 0 && _readBuffer[_bytesRead - 1] == '\n')
      {
        if(_configQueue.Count > 0)
          SendCommand(_configQueue.Dequeue(), true, true);
        else
          IsBusy = false;
      }
    }

    private ProcessStartInfo GetBINStartInfo(string filePath)
    {
      // Substring(3) drops the first three characters of the port name, and only the rest is
      // passed to the tool.
      return GetFlashtoolStartInfo("\"" + filePath + "\" -speed=921600 -mode=SOFT -addr=0xf00000 -reset -port=" + PortName.Substring(3));
    }

    private ProcessStartInfo GetFLSStartInfo(string filePath)
    {
      return GetFlashtoolStartInfo("\"" + filePath + "\" -speed=921600 -mode=SOFT -ffserase -reset -port=" + PortName.Substring(3));
    }

    private ProcessStartInfo GetLFStartInfo(string filePath)
    {
      // .LF files go to a different loader whose options take the file and the port.
      return GetT22LoaderStartInfo("-f \"" + filePath + "\" -p " + PortName.Substring(3));
    }

    private void LoaderProcessExited(object sender, EventArgs e)
    {
      // An exit code of zero counts as success; any other code is reported with its value.
      Response += _loaderProcess.ExitCode == 0 
        ? "Loading Successful!" + Environment.NewLine 
        : "Loading Failed!" + Environment.NewLine + "Exit Code: " + _loaderProcess.ExitCode + Environment.NewLine;
      IsBusy = false;
      // This reopens the port that UploadFile closed before starting the loader.
      if(!Port.IsOpen) Port.Open();
    }

    private static ProcessStartInfo GetFlashtoolStartInfo(string arguments)
    {
      return GetStartInfo("flashtool/flashtool.exe", arguments);
    }

    private static ProcessStartInfo GetT22LoaderStartInfo(string arguments)
    {
      return GetStartInfo("flashtool/t22loader.exe", arguments);
    }

    private static ProcessStartInfo GetStartInfo(string fileName, string arguments)
    {
      // The tool runs directly rather than through the shell, with no visible window.
      return new ProcessStartInfo(fileName, arguments)
        {
          CreateNoWindow = true,
          WindowStyle = ProcessWindowStyle.Hidden,
          UseShellExecute = false,
        };
    }
    #endregion
  }
}
