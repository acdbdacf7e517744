using System.IO;
using Xunit;

namespace garteBex.Tests
{
    // A lesson folder of an install from before 3.0 (named by the resource's id) is renamed inside
    // the storage folder, as Courses does when it loads a collection.
    public class ZipHelperTests
    {
        [Fact]
        public void RenameFolder_MovesTheLessonFolderInsideTheStorageFolder()
        {
            string storage = Directory.CreateTempSubdirectory().FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(storage, "s_srv_17", "pages"));

                Assert.True(ZipHelper.RenameFolder("s_srv_17", "s_srv_res17", storage));

                Assert.False(ZipHelper.FolderExists(storage, "s_srv_17"));
                Assert.True(Directory.Exists(Path.Combine(storage, "s_srv_res17", "pages")));
            }
            finally
            {
                Directory.Delete(storage, true);
            }
        }
    }
}
