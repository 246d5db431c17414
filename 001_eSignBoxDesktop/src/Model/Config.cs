/*
 * Holds the launcher's settings as public fields: two versions, the service port and two switches.
 */
namespace eSignBoxDesktop.Model
{
    public class Config
    {
        public int appDesktopVersion;
        public int appJavaVersion;
        public int servicePort;
        public bool serviceAutoStart;
        public bool autoUpdate;
    }
}
