/*
 * Puts a known picture on the screen and checks the screen pipeline end to end. Captured frames
 * are H.264 encoded, passed through the video packet wire format and decoded, and the result must
 * equal, byte for byte, the screen converted to NV12 on the CPU. ShowPattern draws a red window
 * with a blue block at the top-left corner and returns the action that closes it.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Brarafen.Core;
using Brarafen.Video;
using Xunit;

namespace Brarafen.Tests;

// Needs an X display (the README's test command runs under xvfb-run) and libole32.so, the COM
// stand-in, on LD_LIBRARY_PATH for Windows' H.264 decoder.
public class VideoTests
{
    /// <summary>Shows a window with a coloured block on the screen until the returned action closes it.</summary>
    static Action ShowPattern()
    {
        var form = Hosting.OnWindowThread(() =>
        {
            var pattern = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(0, 0), Size = new Size(320, 240), BackColor = Color.Red, FormBorderStyle = FormBorderStyle.None };
            pattern.Controls.Add(new Panel { BackColor = Color.Blue, Bounds = new Rectangle(40, 40, 100, 80) });
            pattern.Show();
            return pattern;
        });
        // Gives the window half a second to be drawn before anything is captured.
        Thread.Sleep(500);
        return () => Hosting.OnWindowThread(() => { form.Close(); return true; });
    }

    [Fact]
    public void ScreenPipelineFramesDecodeToTheCapturedPicture()
    {
        var close = ShowPattern();
        try
        {
            var pipeline = ScreenPipeline.Start(new VideoRequest(1, StreamQuality.Balanced, 30, 0, 0, false, 4_000_000)).Result;
            var frames = new BlockingCollection<EncodedFrame?>();
            pipeline.OnOutput = frames.Add;
            using (pipeline)
            using (var decoder = new VideoDecoder(VideoCodec.H264))
            {
                int width = pipeline.PixelWidth, height = pipeline.PixelHeight;
                List<Nv12Frame> pictures = [];
                // Makes up to 20 tries, the first one forcing a keyframe. A null output means no
                // frame was produced yet, so the loop sleeps and asks again until a packet decodes
                // to a picture.
                for (int attempt = 0; attempt < 20 && pictures.Count == 0; attempt++)
                {
                    pipeline.EncodeLatest(forceKeyframe: attempt == 0);
                    Assert.True(frames.TryTake(out var encoded, 10000));
                    if (encoded is null) { Thread.Sleep(100); continue; }
                    var packet = new VideoPacket
                    {
                        FrameNumber = (uint)attempt + 1, IsKeyframe = encoded.IsKeyframe, Width = (ushort)width, Height = (ushort)height,
                        ParameterSets = encoded.ParameterSets, Data = encoded.Data, Codec = encoded.Codec,
                    };
                    // Encoding and then decoding the packet puts the frame through the same wire
                    // format a viewer receives.
                    pictures = decoder.Decode(VideoPacket.Decode(packet.Encode()));
                }
                var picture = Assert.Single(pictures);
                Assert.Equal((width, height), (picture.Width, picture.Height));

                // The same screen, converted here: the decoded picture is exactly it.
                var bounds = Screen.PrimaryScreen.Bounds;
                using var shot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(0, 0, 0, 0, bounds.Size);
                var bits = shot.LockBits(new Rectangle(Point.Empty, bounds.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
                // NV12 is a full-size Y plane followed by a half-height plane of interleaved UV;
                // for 320×240 that is 76,800 + 38,400 = 115,200 bytes.
                var expected = new byte[width * height * 3 / 2];
                try { CpuConvert.BgraToNv12(bits.Scan0, bits.Stride, bounds.Width, bounds.Height, expected, width, height); }
                finally { shot.UnlockBits(bits); }
                var actual = new byte[expected.Length];
                // The decoder's rows are Stride apart, which can be more than width, so only the
                // first width bytes of each row are copied out; the UV rows start at UvRow.
                for (int row = 0; row < height; row++) Buffer.BlockCopy(picture.Data, row * picture.Stride, actual, row * width, width);
                for (int row = 0; row < height / 2; row++)
                    Buffer.BlockCopy(picture.Data, (picture.UvRow + row) * picture.Stride, actual, width * height + row * width, width);
                Assert.Equal(expected, actual);
                // And it shows the window: red around a blue block, black beyond.
                int Y(int x, int y) => actual[(int)((long)y * height / bounds.Height) * width + (int)((long)x * width / bounds.Width)];
                Assert.Equal(63, Y(10, 10));
                Assert.Equal(32, Y(80, 70));
                Assert.Equal(16, Y(bounds.Width - 5, bounds.Height - 5));
            }
        }
        finally { close(); }
    }
}
