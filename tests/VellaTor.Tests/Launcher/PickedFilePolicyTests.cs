/*
 * Runs the picked-file check against a real 100-byte file and its folder, covering acceptance, the
 * size limit, folders and missing paths.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class PickedFilePolicyTests
{
    [Fact]
    public void Evaluate_ProbesTheRealFileAndJudgesItAgainstTheLimit()
    {
        var dir = Directory.CreateTempSubdirectory("vt-pick-");
        try
        {
            var file = Path.Combine(dir.FullName, "notes.txt");
            File.WriteAllBytes(file, new byte[100]);

            // The limit is inclusive: 100 bytes against a limit of 100 is accepted, and against 99
            // it is TooLarge.
            var fits = PickedFilePolicy.Evaluate(file, null, 100);
            Assert.True(fits.Accepted);
            Assert.Equal(100, fits.SizeBytes);
            Assert.Equal("notes.txt", fits.DisplayName);

            Assert.Equal(PickedFileRejection.TooLarge, PickedFilePolicy.Evaluate(file, null, 99).Rejection);
            // A directory yields Folder and a nonexistent path yields Missing, each its own
            // rejection.
            Assert.Equal(PickedFileRejection.Folder, PickedFilePolicy.Evaluate(dir.FullName, null, 100).Rejection);
            Assert.Equal(PickedFileRejection.Missing, PickedFilePolicy.Evaluate(file + ".gone", null, 100).Rejection);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
