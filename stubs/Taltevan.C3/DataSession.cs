// Replacement for Taltevan.C3's DataSession: the maker's wrapper around a data file's
// YdfDataSession (used by the MATLAB export), also handed to the live session with its settings.
using System.IO;
using Components3;

namespace Taltevan.C3
{
    /// <summary>
    /// A data file's session with its settings.
    /// </summary>
    public class DataSession
    {
        public DataSession()
        {
            Settings = new AppSettings();
        }

        public AppSettings Settings { get; set; }

        /// <summary>
        /// Whether derived values are computed for samples read through this session; the
        /// replacement reads the values a file holds either way.
        /// </summary>
        public bool ComputeDerivedData { get; set; }

        /// <summary>
        /// The file's session, after <see cref="OpenYdfSession"/>.
        /// </summary>
        public YdfDataSession YdfSession { get; private set; }

        /// <summary>
        /// Sensor info of the file.
        /// </summary>
        public YssSensorInfo SensorInfo
        {
            get { return YdfSession == null ? null : YdfSession.SensorInfo; }
        }

        /// <summary>
        /// Takes <paramref name="session"/> as this session's file: one that already holds the
        /// file (or holds tables or structures) is used as it is, an empty one (or none) opens <paramref name="path"/>.
        /// </summary>
        public void OpenYdfSession(string path, YdfDataSession session)
        {
            session = session ?? new YdfDataSessionClass();
            if (session.SessionState == eYdfSessionState.Started && session.TableCount == 0
                && session.SensorInfo.Structures.Count == 0
                && !session.OpenDirectFile(path, YdfDefines.CAP_BUFSIZE_COMPLETE_DIRECT, null)
                && session.SessionState != eYdfSessionState.PENDING_DATA)
            {
                throw new IOException("Cannot open " + path + ".");
            }
            YdfSession = session;
        }

        /// <summary>
        /// Closes the file's session.
        /// </summary>
        public void Close()
        {
            if (YdfSession != null)
            {
                YdfSession.Close();
                YdfSession = null;
            }
        }
    }
}
