using System;
using System.Drawing;
using Xunit;

public class SpectrogramTests {
    const int Rate = 8000;

    static short[] Tone(int count, double hz) {
        short[] s = new short[count];
        for (int i = 0; i < count; i++) s[i] = (short)(10000 * Math.Sin(2 * Math.PI * hz * i / Rate));
        return s;
    }

    // A 200x150 control: the drawing area is 190x140, so the FFT size is 512 and the 256 bins
    // (rows from the bottom, the lowest 140 shown) are Rate/512 Hz apart.
    static Spectrogram.Spectrogram Control() {
        return new Spectrogram.Spectrogram { Width = 200, Height = 150, SamplingRate = Rate, NumSamples = 16000 };
    }

    static Bitmap Paint(Spectrogram.Spectrogram view) {
        Bitmap bmp = new Bitmap(view.Width, view.Height);
        view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
        return bmp;
    }

    // Mean brightness of the drawing area's row that shows bin b, 0 black to 255 white.
    static double Row(Bitmap bmp, int b) {
        double sum = 0;
        for (int x = 5; x < 195; x++) sum += bmp.GetPixel(x, 144 - b).R;
        return sum / 190;
    }

    [Fact]
    public void RealFFTPowerPeaksAtTheCosinesBin() {
        const int n = 64, k = 5;
        float[] sig = new float[n], mag = new float[n];
        for (int i = 0; i < n; i++) sig[i] = (float)(3 * Math.Cos(2 * Math.PI * k * i / n));
        new Spectrogram.Spectrogram().RealFFTPower(ref sig, ref mag, n);
        for (int j = 0; j < n / 2; j++) Assert.Equal(j == k ? 3 * n / 2 : 0, mag[j], 2);
    }

    [Fact]
    public void PaintsBorderAndForeColorBeforeData() {
        Spectrogram.Spectrogram view = Control();
        view.ForeColor = Color.Blue;
        Bitmap bmp = Paint(view);
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(100, 75).ToArgb());
        Assert.NotEqual(bmp.GetPixel(0, 0).ToArgb(), bmp.GetPixel(199, 149).ToArgb());
    }

    [Fact]
    public void ToneIsADarkRowCountedFromTheBottom() {
        Spectrogram.Spectrogram view = Control();
        short[] samples = Tone(16000, 1000);
        view.SetData(ref samples);
        Bitmap fromShorts = Paint(view);
        Assert.True(Row(fromShorts, 64) < 64);
        Assert.True(Row(fromShorts, 100) > 192);
        Assert.True(Row(fromShorts, 0) > 192);

        float[] floats = Array.ConvertAll(samples, v => (float)v);
        view.SetData(ref floats);
        Bitmap fromFloats = Paint(view);
        for (int y = 0; y < 150; y += 7)
            for (int x = 0; x < 200; x += 7)
                Assert.Equal(fromShorts.GetPixel(x, y), fromFloats.GetPixel(x, y));

        // Below about 282 Hz the window would hold fewer than two samples.
        view.SamplingRate = 200;
        Paint(view);
    }

    [Fact]
    public void OnlyTheChosenRangeIsDrawn() {
        short[] samples = new short[16000];
        Tone(8000, 500).CopyTo(samples, 0);
        Tone(8000, 2000).CopyTo(samples, 8000);
        Spectrogram.Spectrogram view = Control();
        view.FirstSample = 8000;
        view.NumSamples = 8000;
        view.SetData(ref samples);
        Bitmap bmp = Paint(view);
        Assert.True(Row(bmp, 128) < 64);
        Assert.True(Row(bmp, 32) > 192);

        // A range that runs past the data shows silence there.
        view.NumSamples = 10000;
        Assert.True(Row(Paint(view), 128) < 128);
    }
}
