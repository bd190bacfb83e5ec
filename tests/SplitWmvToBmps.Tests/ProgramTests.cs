using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SplitWmvToBmps.Tests
{
    /// <summary>
    /// Runs the built program under mono, as a user does, on a 64x48 clip of 5 frames.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Bytes of one bgr24 frame: 64 * 48 * 3 = 9216; the raw dump holds the frames back to
        /// back.
        /// </summary>
        private const int FrameLength = 64 * 48 * 3;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _clip;

        public ProgramTests()
        {
            Directory.CreateDirectory(_folder);
            _clip = Path.Combine(_folder, "clip.wmv");
            // Rate 5 for 1 second gives exactly the 5 frames the tests expect.
            Execute("ffmpeg", "-v error -f lavfi -i testsrc=size=64x48:rate=5 -t 1 -c:v wmv2 " + _clip, out _);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void OneArgumentPrintsUsage()
        {
            var log = RunProgram(out var exitCode, "onlyone");
            Assert.Equal(0, exitCode);
            Assert.Contains("Improper usage.", log);
            Assert.Contains("gs: images will be in gray scale format.", log);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("gs", true)]
        [InlineData("GS", false)]
        public void WritesEveryFrame(string thirdArgument, bool grayscale)
        {
            var frames = Execute("ffmpeg", "-v error -i " + _clip + " -f rawvideo -pix_fmt bgr24 -", out _);
            var output = Path.Combine(_folder, "out");
            var log = RunProgram(out var exitCode, _clip, output, thirdArgument);
            Assert.Equal(0, exitCode);
            Assert.Contains("Done.", log);
            Assert.Equal(5, Directory.GetFiles(output).Length);
            for (var i = 0; i < 5; i++)
            {
                var expected = frames.Skip(i * FrameLength).Take(FrameLength).ToArray();
                for (var p = 0; grayscale && (p < FrameLength); p += 3)
                {
                    // B, G, R bytes; each becomes 0.3 R + 0.59 G + 0.11 B, truncated.
                    expected[p] = expected[p + 1] = expected[p + 2] = (byte)(0.3 * expected[p + 2] + 0.59 * expected[p + 1] + 0.11 * expected[p]);
                }
                // Names are the frame index padded to ten digits, as 0000000003.bmp.
                Assert.Equal(expected, ReadBmp(Path.Combine(output, i.ToString("0000000000") + ".bmp")));
            }
        }

        [Fact]
        public void MissingInputFailsWithoutFrames()
        {
            var output = Path.Combine(_folder, "out");
            var log = RunProgram(out var exitCode, Path.Combine(_folder, "missing.wmv"), output);
            Assert.Equal(255, exitCode);
            Assert.Contains("FileNotFoundException", log);
            // The output folder must still be created, or GetFiles would throw
            // DirectoryNotFoundException.
            Assert.Empty(Directory.GetFiles(output));
        }

        [Fact]
        public void GrayscaleWeighsRedGreenBlueAndTruncates()
        {
            // Width 3 leaves 3 bytes of padding at the end of each row.
            var colours = new[] { Color.FromArgb(200, 0, 0), Color.FromArgb(0, 200, 0), Color.FromArgb(0, 0, 200), Color.FromArgb(3, 3, 0), Color.FromArgb(255, 255, 255), Color.FromArgb(10, 20, 30) };
            using (var original = new Bitmap(3, 2, PixelFormat.Format24bppRgb))
            {
                for (var i = 0; i < colours.Length; i++)
                {
                    original.SetPixel(i % 3, i / 3, colours[i]);
                }
                using (var gray = ImageHelper.MakeGrayscale(original))
                {
                    var pixels = Enumerable.Range(0, colours.Length).Select(i => gray.GetPixel(i % 3, i / 3));
                    // For (10, 20, 30): 3 + 11.8 + 3.3 = 18.1 gives 18; (3, 3, 0) gives 2.67,
                    // truncated to 2. A pixel whose channels differ shows as -1.
                    Assert.Equal(new[] { 60, 118, 22, 2, 255, 18 }, pixels.Select(c => (c.R == c.G) && (c.G == c.B) ? c.R : -1));
                }
            }
        }

        /// <summary>
        /// Returns the pixels of a 24-bit 64x48 BMP, top row first.
        /// </summary>
        private static byte[] ReadBmp(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // "BM" signature, then width, height and bit count; 64 * 3 = 192 is a multiple of 4,
            // so rows carry no padding.
            Assert.Equal(new[] { 0x4D42, 64, 48, 24 }, new[] { BitConverter.ToInt16(bytes, 0), BitConverter.ToInt32(bytes, 18), BitConverter.ToInt32(bytes, 22), BitConverter.ToInt16(bytes, 28) });
            // Rows are stored bottom-up, 192 bytes each.
            return Enumerable.Range(0, 48).SelectMany(y => bytes.Skip(BitConverter.ToInt32(bytes, 10) + ((47 - y) * 192)).Take(192)).ToArray();
        }

        private static string RunProgram(out int exitCode, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SplitWmvToBmps.exe");
            // Arguments are joined unquoted, so an empty one leaves only a trailing space and the
            // program sees one argument fewer.
            return Encoding.UTF8.GetString(Execute("mono", exe + " " + string.Join(" ", args), out exitCode));
        }

        private static byte[] Execute(string tool, string arguments, out int exitCode)
        {
            using (var process = Process.Start(new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            using (var output = new MemoryStream())
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output.ToArray();
            }
        }
    }
}
