using System;
using System.Text;
using System.Runtime.InteropServices;


namespace CANAdapters
{
    public class WinAPI
    {
        /// <summary>
        /// Retrieves the path of the shared Windows directory on a multi-user system.
        /// </summary>
        /// <param name="lpBuffer">Buffer that receives the path.</param>
        /// <param name="uSize">Size of the buffer, in characters.</param>
        /// <returns>Length of the path copied to the buffer, or the buffer size required when the buffer is too small.</returns>
        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
        static extern uint GetSystemWindowsDirectory([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpBuffer, uint uSize);

        /// <summary>
        /// The GetSystemDirectory function retrieves the path of the system directory. The system directory contains system files such as dynamic-link libraries and drivers. A sample path is C:\Windows\System32.
        /// </summary>
        /// <param name="lpBuffer">Buffer that receives the path.</param>
        /// <param name="uSize">Size of the buffer, in characters.</param>
        /// <returns>Length of the path copied to the buffer, or the buffer size required when the buffer is too small.</returns>
        [DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
        static extern uint GetSystemDirectory([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpBuffer, uint uSize);

        /// <summary>
        /// The LoadLibrary function loads the specified module into the address space of the calling process. The specified module may cause other modules to be loaded.
        /// For additional load options, use the LoadLibraryEx function.
        /// </summary> 
        /// <param name="lpLibFileName"> Pointer to string that specifies the name of the module to load.</param>
        /// <returns>If the function succeeds, the return value is a handle to the module.
        /// If the function fails, the return value is NULL. To get extended error information, call GetLastError.</returns>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);

        /// <summary>
        /// Loads the specified module into the address space of the calling process, using the given load options.
        /// </summary>
        /// <param name="lpFileName">Pointer to string that specifies the name of the module to load.</param>
        /// <param name="hFile">Handle to a file.</param>
        /// <param name="dwFlags">Action to take when loading the module. This parameter can have one of the following values.</param>
        /// <returns>If the function succeeds, the return value is a handle to the loaded module.
        /// If the function fails, the return value is NULL.</returns>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibraryEx([MarshalAs(UnmanagedType.LPStr)] string lpFileName, int hFile, LoadLibraryExFlags dwFlags);

        /// <summary>
        /// The function retrieves the address of an exported function or variable from the specified dynamic-link library (DLL).
        /// </summary>
        /// <param name="hModule">Handle to the DLL module that contains the function or variable. The LoadLibrary or GetModuleHandle function returns this handle.</param>
        /// <param name="lpProcName">Points to a null-terminated string containing the function or variable name, or specifies the function's ordinal value.
        /// If this parameter is an ordinal value, it must be in the low-order word; the high-order word must be zero.</param>
        /// <returns>If the function succeeds, the return value is the address of the exported function or variable.
        /// If the function fails, the return value is NULL. To get extended error information, call GetLastError.</returns>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        /// <summary>
        /// Frees the loaded dynamic-link library (DLL) module and, if necessary, decrements its reference count.
        /// </summary>
        /// <param name="hModule">Handle to the loaded DLL module. The LoadLibrary or GetModuleHandle function returns this handle.</param>
        /// <returns>If the function succeeds, the return value is a nonzero value.
        /// If the function fails, the return value is zero.To get extended error information, call GetLastError.</returns>
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Retrieves and returns the path of the shared Windows directory on a multi-user system.
        /// </summary>
        /// <returns>A string containing the path of the shared Windows directory on a multi-user system.</returns>
        public static string GetSystemWindowsDirectory()
        {
            uint bytesReturnedSize = GetSystemWindowsDirectory(null, 0);
            StringBuilder stringBuilder = new StringBuilder((int)bytesReturnedSize);
            GetSystemWindowsDirectory(stringBuilder, (uint)stringBuilder.MaxCapacity);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Retrieves and returns the path of the system directory. The system directory contains system files such as dynamic-link libraries and drivers. A sample path is C:\Windows\System32.
        /// </summary>
        /// <returns>A string containing the path of the system directory.</returns>
        public static string GetSystemDirectory()
        {
            uint bytesReturnedSize = GetSystemDirectory(null, 0);
            StringBuilder stringBuilder = new StringBuilder((int)bytesReturnedSize);
            GetSystemDirectory(stringBuilder, (uint)stringBuilder.MaxCapacity);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Used with LoadLibraryEx to specify the action to take when loading the module.
        /// </summary>
        public enum LoadLibraryExFlags : uint
        {
            /// <summary>
            /// If this value is used, and the executable module is a DLL, the system does not call DllMain for process and thread initialization and termination.
            /// Also, the system does not load additional executable modules that are referenced by the specified module.
            /// </summary>
            DONT_RESOLVE_DLL_REFERENCES = (0x00000001),

            /// <summary>
            /// This value can be used with LOAD_WITH_ALTERED_SEARCH_PATH to specify that the operating system will ignore the code authorization level specified in the file's integrity metadata, if any exists.
            /// </summary>
            LOAD_IGNORE_CODE_AUTHZ_LEVEL = (0x00000010),

            /// <summary>
            /// If this value is used, the system maps the file into the process's virtual address space as if it were a data file.
            /// Nothing is done to execute or prepare to execute the mapped file. LoadLibraryEx fails if given a file that does not contain a valid image.
            /// </summary>
            LOAD_LIBRARY_AS_DATAFILE = (0x00000002),

            /// <summary>
            /// Like LOAD_LIBRARY_AS_DATAFILE, but the file is opened with exclusive write access for the calling process.
            /// </summary>
            LOAD_LIBRARY_AS_DATAFILE_EXCLUSIVE = (0x00000040),

            /// <summary>
            /// If this value is used, the system maps the file into the calling process's virtual address space as an image file.
            /// The loader does not load any dependent modules for the module specified by lpFileName.
            /// </summary>
            LOAD_LIBRARY_AS_IMAGE_RESOURCE = (0x00000020),

            /// <summary>
            /// If this value is used, the application's installation directory is searched for the DLL and its dependencies.
            /// Directories in the standard search path are not searched.
            /// </summary>
            LOAD_LIBRARY_SEARCH_APPLICATION_DIR = (0x00000200),

            /// <summary>
            /// Combination of LOAD_LIBRARY_SEARCH_APPLICATION_DIR, LOAD_LIBRARY_SEARCH_SYSTEM32 and LOAD_LIBRARY_SEARCH_USER_DIRS.
            /// Directories in the standard search path are not searched.
            /// </summary>
            LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = (0x00001000),

            /// <summary>
            /// If this value is used, the directory that contains the DLL is temporarily added to the beginning of the list of directories that are searched for the DLL's dependencies.
            /// </summary>
            LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = (0x00000100),

            /// <summary>
            /// If this value is used, %windows%\system32 is searched for the DLL and its dependencies.
            /// Directories in the standard search path are not searched.
            /// </summary>
            LOAD_LIBRARY_SEARCH_SYSTEM32 = (0x00000800),

            /// <summary>
            /// If this value is used, directories added using the AddDllDirectory or the SetDllDirectory function are searched for the DLL and its dependencies.
            /// If more than one directory has been added, the order in which those directories are searched is unspecified.
            /// </summary>
            LOAD_LIBRARY_SEARCH_USER_DIRS = (0x00000400),

            /// <summary>
            /// If this value is used and lpFileName specifies an absolute path, the system uses the alternate file search strategy to find associated executable modules that the specified module causes to be loaded.
            /// If this value is used and lpFileName specifies a relative path, the behavior is undefined.
            /// </summary>
            LOAD_WITH_ALTERED_SEARCH_PATH = (0x00000008)
        }
    }
}
