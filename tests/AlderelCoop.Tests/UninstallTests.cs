using System;
using System.IO;
using AlderelCoop.Core;
using Xunit;

namespace AlderelCoop.Tests
{
    public class UninstallTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Remove_BacksUpProfilesWhenAskedAndDeletesTheFolder(bool keepProfiles)
        {
            var dir = Fake.Dir();
            Fake.Write(dir, ".sptcoop", "ALDEREL Co-op install folder\n");
            Fake.Write(dir, "install.json", "{}");
            Fake.Write(dir, "ALDEREL_Runtime/user/profiles/6620aa.json", "{\"username\":\"me\"}");
            var readOnly = Fake.Write(dir, "EscapeFromTarkov_Data/readonly.dat", "x");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            double last = 0;

            string saved = Uninstaller.Remove(dir, keepProfiles, f => last = f);
            try
            {
                Assert.False(Directory.Exists(dir));
                Assert.Equal(1, last);
                if (keepProfiles)
                {
                    Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ALDEREL Co-op profiles"), saved);
                    Assert.Equal("{\"username\":\"me\"}", File.ReadAllText(Path.Combine(saved, "6620aa.json")));
                }
                else
                    Assert.Null(saved);
            }
            finally
            {
                if (saved != null) Directory.Delete(saved, true);
            }
        }
    }
}
