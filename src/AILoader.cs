/*
 * Loads a native control library with dlopen and binds each of its ten exports by name to a typed
 * delegate through dlsym. A load succeeds only when every export is found; otherwise the library
 * is closed again and all delegates stay null. Each public wrapper checks its delegate first, so
 * before a successful LoadAI or after UnLoadAI, calls do nothing and getters return 0, "" or
 * false. The handle and delegates form one shared state that LoadAI fills and UnLoadAI clears
 * together.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CSR
{
    /// <summary>
    /// Runs a control program from a library file, opened with the machine's loader (dlopen). The
    /// library exports these C functions:
    ///   void SetTeamID(int team);
    ///   void SetGameID(int gameID);
    ///   int GetGameID(void);
    ///   void SetSensorData(const int *data, int count);
    ///   int GetActuatorCommand(int *command, int count);      nonzero when command was filled
    ///   void SetSuperObj(int x, int y, int num);
    ///   const char *GetDebugInfo(void);
    ///   int GetTeleport(void);
    ///   void ImageProcess(int *image, int *laser, int *results);  320x240 pixels, 181 readings
    ///   const char *GetTeamName(void);
    /// Calls while no library is loaded do nothing.
    /// </summary>
    public class AILoader
    {
        /// <summary>
        /// The functions are taken from glibc's libdl, so this loader works only where that library
        /// exists.
        /// </summary>
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);
        /// <summary>
        /// With RTLD_NOW every undefined symbol in the library is resolved inside dlopen, so a
        /// library whose dependencies can't be resolved fails at load time rather than on its first
        /// call.
        /// </summary>
        private const int RTLD_NOW = 2;

        /// <summary>
        /// Cdecl matches the default calling convention of plain C exports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void IntSetter(int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int IntGetter();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr TextGetter();
        /// <summary>
        /// In and Out on the array mean that values the library writes into the buffer are seen by
        /// the caller, which GetActuatorCommand and ImageProcess rely on.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ArrayCall([In, Out] int[] data, int count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SuperObjSetter(int x, int y, int num);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ImageCall([In, Out] int[] image, [In, Out] int[] laser, [In, Out] int[] results);

        /// <summary>
        /// IntPtr.Zero marks that no library is open.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;
        private IntSetter _setTeamID, _setGameID;
        private IntGetter _getGameID, _getTeleport;
        private TextGetter _getDebugInfo, _getTeamName;
        private ArrayCall _setSensorData, _getActuatorCommand;
        private SuperObjSetter _setSuperObj;
        private ImageCall _imageProcess;

        /// <summary>The library's team name; null until a library gives one.</summary>
        public string TeamName { get; private set; }

        /// <summary>False when the file can't be opened or an export is missing.</summary>
        public bool LoadAI(string path)
        {
            // Closing any previous library first means a second LoadAI replaces the first, and a
            // failed reload leaves nothing loaded.
            UnLoadAI();
            // Backslashes become the platform's separator and a relative path is resolved against
            // the current directory. On Linux, "Bot\ai.so" becomes "Bot/ai.so" under the working
            // directory.
            _handle = dlopen(Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)), RTLD_NOW);
            if (_handle == IntPtr.Zero) return false;
            _setTeamID = Bind<IntSetter>("SetTeamID");
            _setGameID = Bind<IntSetter>("SetGameID");
            _getGameID = Bind<IntGetter>("GetGameID");
            _getTeleport = Bind<IntGetter>("GetTeleport");
            _getDebugInfo = Bind<TextGetter>("GetDebugInfo");
            _getTeamName = Bind<TextGetter>("GetTeamName");
            _setSensorData = Bind<ArrayCall>("SetSensorData");
            _getActuatorCommand = Bind<ArrayCall>("GetActuatorCommand");
            _setSuperObj = Bind<SuperObjSetter>("SetSuperObj");
            _imageProcess = Bind<ImageCall>("ImageProcess");
            // A library missing even one export is rejected whole, so after a true result all ten
            // delegates are set.
            if (_setTeamID == null || _setGameID == null || _getGameID == null || _getTeleport == null || _getDebugInfo == null
                || _getTeamName == null || _setSensorData == null || _getActuatorCommand == null || _setSuperObj == null || _imageProcess == null)
            {
                UnLoadAI();
                return false;
            }
            // The name is read once at load; a null pointer from the library gives a null
            // TeamName.
            TeamName = Marshal.PtrToStringAnsi(_getTeamName());
            return true;
        }

        /// <summary>
        /// dlsym finds the export by its exact name; a missing one gives null. The cast goes
        /// through object because a Delegate can't be cast straight to a type parameter constrained
        /// only to class.
        /// </summary>
        private T Bind<T>(string name) where T : class
        {
            IntPtr function = dlsym(_handle, name);
            return function == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
        }

        /// <summary>
        /// Works with nothing loaded too; then it only clears the fields. Because the delegates are
        /// nulled here, later wrapper calls turn into no-ops instead of reaching the closed
        /// library.
        /// </summary>
        public void UnLoadAI()
        {
            if (_handle != IntPtr.Zero) dlclose(_handle);
            _handle = IntPtr.Zero;
            _setTeamID = _setGameID = null;
            _getGameID = _getTeleport = null;
            _getDebugInfo = _getTeamName = null;
            _setSensorData = _getActuatorCommand = null;
            _setSuperObj = null;
            _imageProcess = null;
            TeamName = null;
        }

        public void SetTeamID(int team)
        {
            if (_setTeamID != null) _setTeamID(team);
        }

        public void SetGameID(int gameID)
        {
            if (_setGameID != null) _setGameID(gameID);
        }

        public int GetGameID()
        {
            return _getGameID != null ? _getGameID() : 0;
        }

        public void SetSensorData(int[] data)
        {
            // The array's length is passed as the count, so the library reads exactly as many
            // values as the caller supplies.
            if (_setSensorData != null) _setSensorData(data, data.Length);
        }

        /// <summary>
        /// True only when a library is loaded and it reports that it filled the array, which it may
        /// do up to command.Length entries.
        /// </summary>
        public bool GetActuatorCommand(int[] command)
        {
            return _getActuatorCommand != null && _getActuatorCommand(command, command.Length) != 0;
        }

        public void SetSuperObj(int x, int y, int num)
        {
            if (_setSuperObj != null) _setSuperObj(x, y, num);
        }

        public string GetDebugInfo()
        {
            // The text is read up to its terminating zero byte as ANSI; a null pointer returned by
            // the library gives null rather than "".
            return _getDebugInfo != null ? Marshal.PtrToStringAnsi(_getDebugInfo()) : "";
        }

        public int GetTeleport()
        {
            return _getTeleport != null ? _getTeleport() : 0;
        }

        /// <summary>
        /// No lengths are passed, so the caller must size the arrays as the library expects, for
        /// example 320 x 240 = 76800 ints for the image.
        /// </summary>
        public void ImageProcess(int[] image, int[] laser, int[] results)
        {
            if (_imageProcess != null) _imageProcess(image, laser, results);
        }
    }
}
