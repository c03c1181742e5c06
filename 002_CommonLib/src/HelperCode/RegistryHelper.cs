/*
 * Reads, writes and deletes registry values under one root key given to the constructor, and adds
 * static helpers that read or change values under HKEY_LOCAL_MACHINE. Each instance method opens
 * the subkey it needs into the shared _registryKeyObj field and works on it. A finally block then
 * disposes that handle and sets the field back to null, so the field holds an open key only during
 * a call. Read reports problems to Telemetry and returns default(T), while Write and the
 * two-argument Delete let exceptions reach the caller.
 */
using Microsoft.Win32;
using System;

namespace CommonLib.HelperCode
{
    public class RegistryHelper
    {
        /// <summary>
        /// Handle for the subkey opened by the current call. Every method reuses this one field, so
        /// a single instance cannot serve overlapping calls.
        /// </summary>
        private RegistryKey _registryKeyObj;
        private readonly RegistryKey _registryKeyRootObj;

        public RegistryHelper(RegistryKey registryKeyRoot)
        {
            if (registryKeyRoot == null)
                throw new ArgumentNullException(nameof(registryKeyRoot));
            _registryKeyRootObj = registryKeyRoot;
        }



        public static string GetWindowsReleaseId()
        {
            // The third argument supplies an empty string when the ReleaseId value is absent under
            // an existing key.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", string.Empty).ToString();
            
        }

        public bool Write(string path, string key, object value)
        {
            var success = false;
            try
            {
                // CreateSubKey makes the whole path if needed. Its handle is released at once, and
                // the key is reopened below with write access.
                var createdKey = _registryKeyRootObj.CreateSubKey(path);
                if (createdKey == null)
                {
                    throw new Exception("Unable to create subkey");
                }
                createdKey.Dispose();

                _registryKeyObj = _registryKeyRootObj.OpenSubKey(path, true);
                if (_registryKeyObj == null)
                {
                    throw new ArgumentNullException(nameof(_registryKeyObj));
                }

                // An exception from here or above skips the success flag and reaches the caller
                // once the finally block has released the key.
                _registryKeyObj.SetValue(key, value);
                success = true;
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj = null;
            }
            return success;
        }

        public T Read<T>(string Path, string Key) where T : struct
        {
            if (string.IsNullOrEmpty(Path))
            {
                throw new ArgumentException("'Path' cannot be null or empty", "Path");
            }


            if (string.IsNullOrEmpty(Key))
            {
                throw new ArgumentException("'Key' cannot be null or empty", "Key");
            }

            if (_registryKeyRootObj == null)
            {
                throw new ArgumentNullException("'_registryKeyRootObj' cannot be null", nameof(_registryKeyRootObj));
            }

            var result = default(T);
            try
            {
                // The subkey is opened read-only first, and a missing path is then created.
                // Reading an absent setting therefore leaves an empty subkey behind and yields
                // default(T).
                _registryKeyObj = _registryKeyRootObj.OpenSubKey(Path, false);

                if (_registryKeyObj == null)
                {
                    _registryKeyObj = _registryKeyRootObj.CreateSubKey(Path);
                }

                if (_registryKeyObj == null)
                {
                    throw new InvalidOperationException("Unable to create subkey");
                }

                var x = _registryKeyObj.GetValue(Key);
                if (x != null)
                {
                    // A value already stored as T is unboxed directly; otherwise it is converted.
                    // For example, a DWORD kept as int 4 and read through Read<double> becomes
                    // 4.0.
                    if (x is T)
                    {
                        var r = (T)x;
                        return r;
                    }
                    else
                    {
                        try
                        {
                            result = (T)Convert.ChangeType(x, typeof(T));
                        }
                        catch (InvalidCastException e)
                        {
                            // A failed cast is logged and result stays default(T). Other
                            // conversion errors, such as FormatException, reach the outer handler
                            // with the same outcome.
                            Telemetry.TrackException(e);
                        }
                    }

                }

            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj = null;
            }

            return result;
        }
        
        [Obsolete("Saw it was unused and that it disposes without nulling. Review/fix deeply before using.")]
        public bool Delete(string Path)
        {
            var success= false;
            try
            {
                _registryKeyRootObj.DeleteSubKey(Path);
                success= true;
                
            }
            finally
            {
                _registryKeyObj?.Dispose();
            }

            return success;
        }

        //Delete a key value pair
        public bool Delete(string Path, string Key)
        {
            var success = false;
            try
            {
                // A missing subkey or value makes these calls throw, and the exception reaches the
                // caller after cleanup, so true means the value was deleted.
                _registryKeyObj = _registryKeyRootObj.OpenSubKey(Path, true);
                _registryKeyObj.DeleteValue(Key);
                success= true;
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj= null;
            }

            return success;
        }

        #region 

        public static void DisableSerialMouse()
        {
            var usbDriver = new RegistryHelper(Registry.LocalMachine);

            // The current Start value is read as a double only so it can be logged before it is
            // overwritten.
            Telemetry.TrackToolOpened("Disabling serial mouse.", nameof(DisableSerialMouse), ("Current value", usbDriver.Read<double>(@"SYSTEM\CurrentControlSet\Services\sermouse", @"Start").ToString()));

            // Writes the int 4, the same value IsSerialMouseDisabled compares against.
            usbDriver.Write(@"SYSTEM\CurrentControlSet\Services\sermouse", "Start", 4);
        }

        public static bool IsSerialMouseDisabled()
        {
            try
            {
                var usbDriver = new RegistryHelper(Registry.LocalMachine);
                // Read returns 0 when the value is absent or unreadable, so a missing setting
                // counts as not disabled.
                return usbDriver.Read<int>(@"SYSTEM\CurrentControlSet\Services\sermouse", @"Start") == 4;
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                return false;
            }
        }
        #endregion
    }
}
