/*
 * Joins the runtime's C source, generated for a 320×200 screen, with a test main. It compiles the
 * result with cc and SDL2's flags and runs it under SDL's dummy video driver. It then checks the
 * values the program printed and the indexed PNG it saved. Run drives each process and ReadPng
 * parses PNG chunks by hand. A fresh temporary directory is the working directory for every file
 * involved.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace RuntimeCore.Graphics.Tests;

/// <summary>
/// Compiles the C runtime with cc and SDL2 as a compiled program would, runs it with no display
/// and reads back the PNG it saves.
/// </summary>
public class CRuntimeTests
{
    /// <summary>
    /// Each printf records one call's result in order for the expected string below. The pushed
    /// SDL_QUIT event lets rb_graphics_wait return, and under the 256 MiB address-space limit the
    /// 8192×8192 mode is expected to print 0.
    /// </summary>
    private const string Main = """
        #include <sys/resource.h>
        int main(void) {
            SDL_Surface *image = SDL_CreateRGBSurfaceWithFormat(0, 2, 2, 24, SDL_PIXELFORMAT_RGB24);
            uint8_t colors[2][6] = { {255,0,0, 0,0,250}, {255,255,255, 100,100,100} };
            for (int row = 0; row < 2; ++row) memcpy((uint8_t *)image->pixels + row * image->pitch, colors[row], 6);
            SDL_SaveBMP(image, "in.bmp");
            printf("%d %d ", rb_graphics_mode(0, 10), rb_graphics_mode(10, 8193));
            printf("%d ", rb_graphics_init());
            printf("%d %d ", rb_graphics_width(), rb_graphics_height());
            printf("%d ", rb_graphics_mode(16, 12));
            printf("%d %d ", rb_graphics_width(), rb_graphics_height());
            rb_graphics_clear(0x102);
            rb_graphics_set_palette(200, 1, 2, 3);
            rb_graphics_pixel(0, 0, 200);
            rb_graphics_line(0, 11, 3, 8, 7);
            rb_graphics_set_origin(4, 3);
            printf("%d %d ", rb_graphics_origin_x(), rb_graphics_origin_y());
            rb_graphics_pixel(1, 1, 9);
            printf("%d %d ", rb_graphics_draw_bmp("in.bmp", 6, 0), rb_graphics_draw_bmp("missing.bmp", 0, 0));
            rb_graphics_present();
            printf("%d %d ", rb_graphics_save_png(""), rb_graphics_save_png("out.png"));
            SDL_Event quit = { .type = SDL_QUIT };
            SDL_PushEvent(&quit);
            rb_graphics_wait();
            printf("%d ", rb_graphics_mode(16, 12));
            struct rlimit limit = { 256u << 20, 256u << 20 };
            setrlimit(RLIMIT_AS, &limit);
            printf("%d ", rb_graphics_mode(8192, 8192));
            rb_graphics_present();
            rb_graphics_close();
            printf("%d", rb_graphics_save_png("closed.png"));
            return 0;
        }
        """;

    [Fact]
    public void CompiledRuntimeDrawsAndSavesAnIndexedPng()
    {
        var directory = Directory.CreateTempSubdirectory("graphics-runtime").FullName;
        // Main is appended after the template and includes only sys/resource.h, so its SDL, printf
        // and memcpy calls rely on the template's own includes.
        File.WriteAllText(Path.Combine(directory, "program.c"),
            new GraphicsRuntimeCore().GetSourceTemplate(new RuntimeCoreContext(320, 200)) + "\n" + Main);
        // Running through sh lets $(sdl2-config --cflags --libs) expand into compile and link
        // flags; cc and sdl2-config must be on PATH.
        Run(directory, "sh", "-c \"cc program.c -o program $(sdl2-config --cflags --libs)\"");

        // Read against Main: both modes fail before init; after init the size is 320 200;
        // mode(16,12) succeeds; the origin reads back 4 3; the existing BMP draws and the missing
        // one does not; saving to "" fails and to out.png succeeds; the mode works after the quit
        // event; the huge mode fails; saving after close gives 0.
        Assert.Equal("0 0 1 320 200 1 16 12 4 3 1 0 0 1 1 0 0", Run(directory, Path.Combine(directory, "program"), ""));
        var (width, height, palette, pixels) = ReadPng(Path.Combine(directory, "out.png"));
        Assert.Equal((16, 12), (width, height));
        // Palette entries are three bytes, so entry 200 starts at byte 600; entry 199 keeps its
        // preset value, showing the write touched only its own slot.
        Assert.Equal([1, 2, 3], palette[600..603]);
        Assert.Equal([255, 0, 175], palette[597..600]);
        // Rows are flipped so y counts up from the bottom row; pixel (1,1) under origin (4,3)
        // lands at At(5,4).
        int At(int x, int y) => pixels[(height - 1 - y) * width + x];
        Assert.Equal(200, At(0, 0));
        Assert.Equal([7, 7, 7, 7], new[] { At(0, 11), At(1, 10), At(2, 9), At(3, 8) });
        Assert.Equal(9, At(5, 4));
        // The 2×2 BMP drawn at (6,0) from origin (4,3) covers x 10–11, its first pixel row at y 4
        // and its second at y 3.
        Assert.Equal([10, 9, 15, 241], new[] { At(10, 4), At(11, 4), At(10, 3), At(11, 3) });
        // Ten pixels were drawn: one at (0,0), four on the line, one at (5,4) and four from the
        // BMP. Every other pixel keeps index 2 from the clear.
        Assert.Equal(16 * 12 - 10, pixels.Count(index => index == 2));
        Assert.False(File.Exists(Path.Combine(directory, "closed.png")));
        // Reached only when every assertion passes, so a failing run leaves its directory behind.
        Directory.Delete(directory, true);
    }

    private static string Run(string directory, string command, string arguments)
    {
        var start = new ProcessStartInfo(command, arguments) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["SDL_VIDEODRIVER"] = "dummy";
        using var process = Process.Start(start)!;
        // Both pipes are drained asynchronously before waiting, so a child that fills one pipe's
        // buffer cannot stall the wait.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000))
        {
            process.Kill();
            Assert.Fail($"{command} did not end");
        }
        Assert.True(process.ExitCode == 0, $"{command} failed: {error.Result}");
        return output.Result;
    }

    private static (int Width, int Height, byte[] Palette, byte[] Pixels) ReadPng(string path)
    {
        var file = File.ReadAllBytes(path);
        byte[] header = [], palette = [];
        var data = new MemoryStream();
        // Starts past the 8-byte PNG signature. Each chunk is a big-endian length, a 4-byte type,
        // the data and a 4-byte CRC, hence the step of 12 + length. IDAT data is concatenated into
        // one zlib stream.
        for (var offset = 8; offset < file.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(offset));
            var chunk = file.AsSpan(offset + 8, length).ToArray();
            switch (Encoding.ASCII.GetString(file, offset + 4, 4))
            {
                case "IHDR": header = chunk; break;
                case "PLTE": palette = chunk; break;
                case "IDAT": data.Write(chunk); break;
            }
            offset += 12 + length;
        }
        // IHDR bytes 8 and 9 are bit depth 8 and colour type 3, meaning indexed colour, so each
        // pixel byte is a palette index.
        Assert.Equal([8, 3], header[8..10]);
        int width = BinaryPrimitives.ReadInt32BigEndian(header), height = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(4));
        data.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(raw);
        var rows = raw.ToArray();
        // Each row is one filter byte plus width index bytes; for example, 16 wide by 12 high
        // gives 17 × 12 = 204 bytes.
        Assert.Equal((width + 1) * height, rows.Length);
        // Dropping each byte at a multiple of width + 1 removes the filter bytes and leaves the
        // indexes top row first.
        var pixels = rows.Where((_, index) => index % (width + 1) != 0).ToArray();
        return (width, height, palette, pixels);
    }
}
