using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;
using System.Text;

using GarroZo.ClimateXml;

namespace GarroZo.DataLayer {
    /// <summary>
    /// Helpers for embedded resources and for the fixed-length string form of alarm notification
    /// flags.
    /// </summary>
    public class DataLayerUtilities {

        /// <summary>
        /// Copy assembly resource to a file.
        /// </summary>
        /// <param name="resourceName">Fully qualified name of the resource.</param>
        /// <param name="outputFileName">Output file, erases existing file and uses full path if supplied.  Output file is not locked.</param>
        /// 
        public static void CopyResourceToFile(string resourceName, string outputFileName) {
            Assembly localAssembly;
            Stream resourceFileStream;
            FileStream outputStream;
            BinaryReader readInputStream;
            byte[] bufferBytes;
            // The resource is looked up in the assembly that contains this class, not in the
            // caller's assembly.
            localAssembly = Assembly.GetExecutingAssembly();
            using (resourceFileStream = localAssembly.GetManifestResourceStream(resourceName)) {
                if (resourceFileStream == null) {
                    throw new ArgumentException(string.Format("No resource by the name: '{0}' was found.", resourceName));
                }
                // File.Create replaces any existing file, and BlockSize also sets its buffer.
                using (outputStream = File.Create(outputFileName, BlockSize)) {
                    readInputStream = new BinaryReader(resourceFileStream);
                    // ReadBytes returns a short block only at the end of the stream. That short
                    // block ends the loop and is written after it. For example, 250,000 bytes
                    // means two full blocks in the loop and 50,000 after it.
                    bufferBytes = readInputStream.ReadBytes(BlockSize);
                    while (bufferBytes.GetLength(0) == BlockSize) {
                        outputStream.Write(bufferBytes, 0, bufferBytes.GetLength(0));
                        bufferBytes = readInputStream.ReadBytes(BlockSize);
                    }
                    outputStream.Write(bufferBytes, 0, bufferBytes.GetLength(0));
                }
            }

        }

        /// <summary>
        /// Read contents of an embedded file into a string.
        /// </summary>
        /// <param name="resourceName">Fully qualified name of the resource.</param>
        /// <returns>The text contents of the file.</returns>
        /// 
        public static string GetResourceContents(string resourceName) {
            Assembly localAssembly;
            localAssembly = Assembly.GetExecutingAssembly();
            using (Stream resourceFileStream = localAssembly.GetManifestResourceStream(resourceName)) {
                if (resourceFileStream == null) {
                    throw new ArgumentException(string.Format("No resource by the name: '{0}' was found.", resourceName));
                }
                // The resource is read as UTF-16 little-endian text unless a byte order mark says
                // otherwise.
                var readStreamInput = new StreamReader(resourceFileStream, Encoding.Unicode);
                return readStreamInput.ReadToEnd();
            }
        }

        /// <summary>
        /// 1000 * 100 = 100,000 bytes per block.
        /// </summary>
        const int BlockSize = 1000 * 100;

        #region Alarm System Methods

        /// <summary>
        /// The flag string is 5 + 2 + 2 = 9 characters: positions 0–4 are email, 5–6 are SNMP and
        /// 7–8 are buzzer.
        /// </summary>
        const int ExpectedEmailTypes = 5;
        const int ExpectedSnmpTypes = 2;
        const int ExpectedBuzzerTypes = 2;

        /// <summary>
        /// Return a zero or fixed length string that represents this AlarmNotifcationType
        /// </summary>
        /// <param name="notificationType">AlarmNotificationType will not be modified. Must not be null.</param>
        /// <returns>String of target length</returns>
        /// 
        public static string NotificationTypeToString(AlarmNotificationType notificationType) {
            // Each index that is present is marked 'X', and the rest are spaces; keys outside each
            // range are not stored. For example, email keys {0, 3} and buzzer key {1} give "X  X
            // X".
            var chars = new char[ExpectedEmailTypes + ExpectedSnmpTypes + ExpectedBuzzerTypes];
            for (int I = 0; I < ExpectedEmailTypes; I++) {
                chars[I] = notificationType.EmailList.ContainsKey(I) ? 'X' : ' ';
            }
            for (int I = 0; I < ExpectedSnmpTypes; I++) {
                chars[I + ExpectedEmailTypes] = notificationType.SnmpTrapList.ContainsKey(I) ? 'X' : ' ';
            }
            for (int I = 0; I < ExpectedBuzzerTypes; I++) {
                chars[I + ExpectedEmailTypes + ExpectedSnmpTypes] = notificationType.BuzzerList.ContainsKey(I) ? 'X' : ' ';
            }
            return new string(chars);
        }

        /// <summary>
        /// Create an AlarmNotificationType from a fixed length string
        /// </summary>
        /// <param name="notificationTypeString">Well formatted string. Must not be null.</param>
        /// <returns>AlarmNotificationType</returns>
        /// 
        public static AlarmNotificationType StringToNotificationType(string notificationTypeString) {
            // Only the first nine characters are read, so trailing padding is ignored, and a
            // shorter string throws IndexOutOfRangeException. Any character other than 'X' means
            // the flag is absent, and every entry is added with the value 0.
            var Rc = new AlarmNotificationType();
            for (int I = 0; I < ExpectedEmailTypes; I++) {
                if (notificationTypeString[I] == 'X') {
                    Rc.EmailList.Add(I, 0);
                }
            }
            for (int I = 0; I < ExpectedSnmpTypes; I++) {
                if (notificationTypeString[I + ExpectedEmailTypes] == 'X') {
                    Rc.SnmpTrapList.Add(I, 0);
                }
            }
            for (int I = 0; I < ExpectedBuzzerTypes; I++) {
                if (notificationTypeString[I + ExpectedEmailTypes + ExpectedSnmpTypes] == 'X') {
                    Rc.BuzzerList.Add(I, 0);
                }
            }
            return Rc;
        }
        #endregion Alarm System Methods

        /// <summary>
        /// Adjust the snapshot to apply an updated WeatherDuck camera path.
        /// </summary>
        /// <param name="cameras">Value to be adjusted.  Must not be null.</param>
        /// <param name="ss">Source of the value.  Must not be null.</param>
        /// 
        public static void DoSpecialWeatherDuckCameraProcessing(List<CameraSnapshot> cameras, ServerSnapshot ss) {
            // The camera is added only when the server name matches exactly (the comparison is
            // case-sensitive) and the source address reports /snap.jpg as present.
            if (ss.Name == "WeatherDuck Server" && ss.SourceAddress.IsURIPresent("/snap.jpg", 10000)) {
                    // conditions met - add WxDuck as expected camera
                var camera = new CameraSnapshot(ss, ss.SourceAddress.WebURI + "/snap.jpg", "WxDuck Camera");
                    // WeatherDuck snapshots should use the login information required for the client access to the web server.
                if (camera.SourceAddress != null && !camera.SourceAddress.HasLoginInfo) {
                    CameraAddr.ChangeInfo(camera.SourceAddress, 0, null, ss.SourceAddress.Username, ss.SourceAddress.Password);
                }
                cameras.Add(camera);
            }
        }
    }
}
