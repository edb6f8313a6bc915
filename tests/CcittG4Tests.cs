using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using ErasePdf;
using Xunit;

public class CcittG4Tests
{
    /// <summary>
    /// Decodes Group 4 data with libtiff as the raw strip of a 1-bit TIFF and returns rows packed
    /// like the encoder's input, a set bit for white.
    /// </summary>
    static byte[] Decode(byte[] encoded, int w, int h)
    {
        var stream = new MemoryStream();
        using (Tiff tiff = Tiff.ClientOpen("g4", "w", stream, new TiffStream()))
        {
            tiff.SetField(TiffTag.IMAGEWIDTH, w);
            tiff.SetField(TiffTag.IMAGELENGTH, h);
            tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            tiff.SetField(TiffTag.ROWSPERSTRIP, h);
            tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
            tiff.WriteRawStrip(0, encoded, encoded.Length);
            tiff.WriteDirectory();
        }
        int rowBytes = (w + 7) / 8;
        var rows = new byte[rowBytes * h];
        var line = new byte[rowBytes];
        using (Tiff tiff = Tiff.ClientOpen("g4", "r", new MemoryStream(stream.ToArray()), new TiffStream()))
            for (int y = 0; y < h; y++)
            {
                Assert.True(tiff.ReadScanline(line, y));
                // libtiff gives a set bit for black; padding bits past w are cleared.
                for (int b = 0; b < rowBytes; b++)
                    rows[y * rowBytes + b] = (byte)~line[b];
                if (w % 8 != 0) rows[y * rowBytes + rowBytes - 1] &= (byte)(0xFF << (8 - w % 8));
            }
        return rows;
    }

    static byte[] Page(int w, int h, Func<int, int, bool> white)
    {
        int rowBytes = (w + 7) / 8;
        var packed = new byte[rowBytes * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (white(x, y)) packed[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        return packed;
    }

    static void AssertRoundTrip(byte[] packed, int w, int h)
    {
        byte[] encoded = CcittG4.Encode(packed, w, h);
        Assert.NotNull(encoded);
        Assert.True(encoded.Length < packed.Length);
        Assert.Equal(packed, Decode(encoded, w, h));
    }

    [Fact]
    public void PageWithEveryModeDecodesToTheSamePixels()
    {
        // A slanted black box (vertical mode, white and black make-up codes), a short bar that the
        // next row passes (pass mode) and scattered short runs (horizontal mode), 1001 pixels wide.
        const int w = 1001, h = 60;
        AssertRoundTrip(Page(w, h, (x, y) =>
            !((y >= 5 && y < 40 && x >= 100 + y && x < 800) ||
              (y == 45 && x >= 300 && x < 310) ||
              (y >= 50 && x >= y * 37 % 900 && x <= y * 37 % 900 + y % 7))), w, h);
    }

    [Fact]
    public void RunsLongerThan2560DecodeToTheSamePixels()
    {
        // A white run of 5200 in the first row and a black run of 5000 in the second.
        const int w = 6000, h = 2;
        AssertRoundTrip(Page(w, h, (x, y) => y == 0 ? x < 5200 : x < 10 || x >= 5010), w, h);
    }

    [Fact]
    public void ReturnsNullWhenCodingDoesNotShrinkTheRows()
    {
        var noise = new Random(1);
        Assert.Null(CcittG4.Encode(Page(400, 40, (x, y) => noise.Next(2) == 0), 400, 40));
    }
}
