namespace IxleTo
{
    /// <summary>
    /// The window messages (WM_) that MainWindow's hook handles.
    /// </summary>
    enum WindowMessage
    {
        MOUSEACTIVATE = 0x0021,
        NCLBUTTONDBLCLK = 0x00A3,
        SYSCOMMAND = 0x0112,
        EXITSIZEMOVE = 0x0232,
    }

    /// <summary>
    /// The system commands (SC_) that arrive in the wParam of WM_SYSCOMMAND.
    /// </summary>
    enum WindowSubCommands : uint
    {
        SC_MAXIMIZE = 0xF030,
    }
}
