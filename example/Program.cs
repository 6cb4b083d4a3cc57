// The library's start: shows a file of raw signed 16-bit little-endian mono samples.
// Usage: SpectrogramExample FILE RATE [FIRST COUNT]
static class Program {
    [System.STAThread]
    static void Main(string[] args) {
        byte[] bytes = System.IO.File.ReadAllBytes(args[0]);
        short[] samples = new short[bytes.Length / 2];
        System.Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
        Spectrogram.Spectrogram view = new Spectrogram.Spectrogram();
        view.Dock = System.Windows.Forms.DockStyle.Fill;
        view.SamplingRate = double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture);
        view.FirstSample = args.Length > 3 ? int.Parse(args[2]) : 0;
        view.NumSamples = args.Length > 3 ? int.Parse(args[3]) : samples.Length;
        view.SetData(ref samples);
        System.Windows.Forms.Form form = new System.Windows.Forms.Form();
        form.Text = args[0];
        form.Controls.Add(view);
        System.Windows.Forms.Application.Run(form);
    }
}
