// Stand-in for the RemoveDriveByLetter library that ejects a USB drive by its letter. Ejecting a
// drive is a device operation that is not rebuilt here: the drive is left as it is and false is
// returned, so the console's check after the call reports that the disk was not ejected.
namespace RemoveDriveByLetter
{
    public static class DiskVolumeControl
    {
        public static bool RemoveDrive(string driveLetter)
        {
            return false;
        }
    }
}
