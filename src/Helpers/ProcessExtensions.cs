/*
 * Launches a program inside the session of the user at the physical console, from a process
 * running in session 0. It runs a fixed chain of Win32 calls where each step needs the output of
 * the one before: find the console session, get that user's token, duplicate it as a primary
 * token, build the user's environment block, then call CreateProcessAsUser on the interactive
 * desktop. Each handle lives in a local that starts at IntPtr.Zero, so the finally block releases
 * only what was actually acquired, whichever step failed.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GdSystemMonitor.Service.Helpers;

/// <summary>
/// Starts a process in the session of the user logged in at the console, from a service that runs
/// in session 0. Windows only: elsewhere the first Win32 call throws.
/// </summary>
public static class ProcessExtensions
{
    /// <summary>
    /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the physical
    /// console, for example during a session switch.
    /// </summary>
    private const uint InvalidSessionId = 0xFFFFFFFF;
    /// <summary>
    /// Asks for the most access the caller is allowed on the duplicated token, rather than a fixed
    /// set of rights.
    /// </summary>
    private const uint MaximumAllowed = 0x02000000;
    /// <summary>
    /// This value and TokenPrimary are values of the Win32 enums that DuplicateTokenEx takes; the
    /// result must be a primary token because that is the kind CreateProcessAsUser accepts.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    /// <summary>
    /// Needed because CreateEnvironmentBlock builds a Unicode block; without this flag
    /// CreateProcessAsUser would read that block as ANSI.
    /// </summary>
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewConsole = 0x00000010;
    private const uint CreateNoWindow = 0x08000000;
    /// <summary>
    /// Without this flag, wShowWindow in StartupInfo is ignored and the SwHide or SwShow choice has
    /// no effect.
    /// </summary>
    private const int StartfUseShowWindow = 0x00000001;
    private const short SwHide = 0;
    private const short SwShow = 5;

    /// <summary>
    /// Throws ProcessCreationException naming the step that failed; every handle is closed either
    /// way.
    /// </summary>
    public static bool StartProcessAsCurrentUser(string appPath, string? cmdLine = null, string? workDir = null, bool visible = true)
    {
        // A failure at any step leaves this local and all later ones at zero, so the finally block
        // skips them.
        var userToken = IntPtr.Zero;
        var primaryToken = IntPtr.Zero;
        var environment = IntPtr.Zero;
        var processInformation = new ProcessInformation();

        try
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == InvalidSessionId)
                throw new ProcessCreationException("StartProcessAsCurrentUser: no active console session");

            // The call needs a caller running as LocalSystem, which a service can be. It fails
            // when the session has no logged-on user, and Failure then reports the Win32 error
            // code.
            if (!WTSQueryUserToken(sessionId, out userToken))
                throw Failure("WTSQueryUserToken");

            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
                throw Failure("DuplicateTokenEx");

            // inherit is false, so the block holds only the user's own variables and none of this
            // process's variables.
            if (!CreateEnvironmentBlock(out environment, primaryToken, false))
                throw Failure("CreateEnvironmentBlock");

            // cb tells the API which structure layout it was given. winsta0\default is the
            // interactive desktop; without it, the new window would be created where the user
            // cannot see it.
            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default",
                dwFlags = StartfUseShowWindow,
                wShowWindow = visible ? SwShow : SwHide
            };
            // Example: when visible is true the flags are CreateUnicodeEnvironment |
            // CreateNewConsole; when it is false they are CreateUnicodeEnvironment |
            // CreateNoWindow.
            var creationFlags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);

            // CreateProcessAsUserW may write into the command-line buffer, so a mutable
            // StringBuilder is passed instead of a string. Handles are not inherited, and a null
            // workDir gives the child this process's current directory.
            if (!CreateProcessAsUser(primaryToken, appPath, cmdLine == null ? null : new StringBuilder(cmdLine), IntPtr.Zero, IntPtr.Zero,
                    false, creationFlags, environment, workDir, ref startupInfo, out processInformation))
                throw Failure("CreateProcessAsUser");

            // The method has no path that returns false; every failure throws instead.
            return true;
        }
        finally
        {
            // Closing these handles only releases this code's references to the new process and
            // thread; the process itself keeps running.
            if (processInformation.hThread != IntPtr.Zero) CloseHandle(processInformation.hThread);
            if (processInformation.hProcess != IntPtr.Zero) CloseHandle(processInformation.hProcess);
            // The environment block is memory, not a handle, so it is freed with
            // DestroyEnvironmentBlock rather than CloseHandle.
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>
    /// GetLastWin32Error is reliable here only because the failing imports set SetLastError and
    /// Failure is called right after them, before any other P/Invoke can overwrite the error code.
    /// </summary>
    private static ProcessCreationException Failure(string step) =>
        new($"StartProcessAsCurrentUser: {step} failed with error {Marshal.GetLastWin32Error()}");

    /// <summary>
    /// Mirrors STARTUPINFOW field by field. The order and sizes must match the native structure,
    /// and CharSet.Unicode marshals the strings as wide characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    /// <summary>
    /// Mirrors PROCESS_INFORMATION. CreateProcessAsUser fills it, and it stays zeroed if creation
    /// fails, so the finally block then closes nothing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
        int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    /// <summary>
    /// The explicit W entry point matches CharSet.Unicode, so the string arguments are marshalled
    /// as UTF-16.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder? commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment,
        string? currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
