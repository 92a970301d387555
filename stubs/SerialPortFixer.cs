// Stand-in for SerialPortFixer, the Windows serial-driver fix: there is nothing to fix on this platform.
public static class SerialPortFixer
{
    public static void Fix(string portName)
    {
    }
}
