// Stand-in for the serial driver's DataReceived event, which Mono's SerialPort never raises.
// Under Mono a background thread raises it once the bytes waiting have stopped growing; on the
// .NET Framework, which raises the event itself, it does nothing.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

public static class SerialDataReceivedPump
{
    private const int SETTLE_MILLISECONDS = 15;

    public static void Start(SerialPort port)
    {
        if (Type.GetType("Mono.Runtime") == null)
        {
            return;
        }
        MethodInfo onDataReceived = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
        object args = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null);
        bool disposed = false;
        port.Disposed += (sender, e) => disposed = true;
        new Thread(() =>
        {
            int waiting = 0;
            while (!disposed)
            {
                Thread.Sleep(SETTLE_MILLISECONDS);
                try
                {
                    int now = port.IsOpen ? port.BytesToRead : 0;
                    if (now > 0 && now == waiting)
                    {
                        onDataReceived.Invoke(port, new[] { args });
                        now = 0;
                    }
                    waiting = now;
                }
                catch (Exception)
                {
                    // The port was closed or disposed while it was read.
                    waiting = 0;
                }
            }
        }) { IsBackground = true }.Start();
    }
}
