/*
 * Checks that AppSetting survives a round trip through a file. A setting with port name, baud rate
 * and DTR is saved as XML in a new temporary folder and loaded back. Loading a file that does not
 * exist must then give an empty port name, zero baud rate and DTR off. The folder is deleted
 * recursively in the finally block, even when an assertion fails.
 */
using System.IO;
using Xunit;

namespace DCCMonitor.Tests
{
    public class AppSettingTests
    {
        [Fact]
        public void SettingsSavedAreReadBackAndAMissingFileGivesTheInitialOnes()
        {
            // A random folder name gives each run its own empty folder, so none.xml is surely
            // absent.
            string tmpFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tmpFolder);
            try
            {
                string tmpFileName = Path.Combine(tmpFolder, "AppSetting.xml");
                AppSetting tmpSetting = new AppSetting();
                tmpSetting.mPortName = "/dev/ttyUSB0";
                tmpSetting.mBaudrate = 115200;
                tmpSetting.mDtrEnable = true;
                tmpSetting.SaveToFile(tmpFileName);

                AppSetting tmpRead = AppSetting.LoadFromFile(tmpFileName);
                Assert.Equal("/dev/ttyUSB0", tmpRead.mPortName);
                Assert.Equal(115200, tmpRead.mBaudrate);
                Assert.True(tmpRead.mDtrEnable);

                tmpRead = AppSetting.LoadFromFile(Path.Combine(tmpFolder, "none.xml"));
                Assert.Equal("", tmpRead.mPortName);
                Assert.Equal(0, tmpRead.mBaudrate);
                Assert.False(tmpRead.mDtrEnable);
            }
            finally
            {
                Directory.Delete(tmpFolder, true);
            }
        }
    }
}
