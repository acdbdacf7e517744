// Stand-in for NAudio.WindowsMediaFormat, which wraps the Windows Media Format SDK and is not served
// here. The profile manager it hands out has no profiles: nothing is encoded to WMA.
namespace NAudio.WindowsMediaFormat
{
    public class ProfileManager
    {
    }

    public static class WM
    {
        public static ProfileManager CreateProfileManager()
        {
            return new ProfileManager();
        }
    }
}
