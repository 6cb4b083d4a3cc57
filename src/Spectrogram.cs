/*
 * Draws a grayscale spectrogram of a stored sample buffer inside a Windows Forms control. Callers
 * hand samples to SetData, which copies them, and set the viewed range and rate through the three
 * properties; nothing is drawn from data until the next paint. Each paint sizes the analysis
 * window and transform from the sampling rate and the control height, and sets a loudness floor
 * from the loudest window in the range. It then windows the samples for each pixel column, runs a
 * real FFT and maps bin magnitudes to gray levels. The columns are collected in a pinned pixel
 * array, which is wrapped as a bitmap and drawn in one call.
 */
namespace Spectrogram {
    /// <summary>
    /// calcwindow sets _wisize, _fftsize and _wbuf from _crect, so OnPaint must assign _crect
    /// first; calcfloor and getwindow read these sizes.
    /// </summary>
    public class Spectrogram : System.Windows.Forms.Control {
        private int _firstsample;
        private int _numsamples;
        private double _samprate;
        private float[] _data;
        private bool _datainit;
        private int _fftsize;
        private int _wisize;
        private float[] _wbuf;
        /// <summary>
        /// Offset in dB subtracted from each bin level, so the loudest window lands near the top of
        /// the 0..50 dB display range.
        /// </summary>
        private float _dbnorm;
        private System.Drawing.Rectangle _crect;
        
        public Spectrogram() {
            _firstsample = 0;
            _numsamples = 10000;
            _samprate = 10000;
            _datainit = false;
            // These defaults hold until the first paint with data, when calcwindow replaces them;
            // _wbuf is one longer than the window, as calcwindow also allocates it.
            _fftsize = 2048;
            _wisize = 2048;
            _wbuf = new float[2049];
        }
        
        public int FirstSample {
            get {
                return _firstsample;
            }
            // Not checked against the data; window positions outside it read as zeros in
            // getwindow.
            set {
                _firstsample = value;
            }
        }
        
        public int NumSamples {
            get {
                return _numsamples;
            }
            set {
                _numsamples = value;
            }
        }
        
        public double SamplingRate {
            get {
                return _samprate;
            }
            set {
                _samprate = value;
            }
        }
        
        /// <summary>
        /// Copies the samples into a new float array one element longer than the input, so the last
        /// element stays zero; later changes to the caller's array are not seen, and the ref array
        /// itself is not replaced.
        /// </summary>
        public void SetData(ref short[] data) {
            _data = new float[data.Length + 1];
            for (int i = 0; i <= (data.Length - 1); i++) {
                _data[i] = data[i];
            }
            _datainit = true;
        }
        
        /// <summary>
        /// Same copy as the short overload, for float input.
        /// </summary>
        public void SetData(ref float[] data) {
            _data = new float[data.Length + 1];
            for (int i = 0; i <= (data.Length - 1); i++) {
                _data[i] = data[i];
            }
            _datainit = true;
        }
        
        /// <summary>
        /// Derives the analysis sizes for the current content rectangle and rate. The window spans
        /// round(0.005333... × rate) samples, e.g. 256 at 48000 Hz. The transform size is the first
        /// of 128, 256, 512 or 1024 that exceeds twice the content height, else 2048: a height of
        /// 100 gives 200 and so 256.
        /// </summary>
        private void calcwindow() {
            _wisize = ((int)(System.Math.Round((0.005333333333333334 * _samprate))));
            _fftsize = 2 * _crect.Height;
            if ((_fftsize < 128)) {
                _fftsize = 128;
            }
            else if ((_fftsize < 256)) {
                _fftsize = 256;
            }
            else if ((_fftsize < 512)) {
                _fftsize = 512;
            }
            else if ((_fftsize < 1024)) {
                _fftsize = 1024;
            }
            else {
                _fftsize = 2048;
            }
            // A window longer than the transform would overrun sbuf in getwindow.
            if ((_wisize > _fftsize)) {
                _wisize = _fftsize;
            }
            // At least two samples, so the window below and calcfloor's half-window step are
            // defined at low sampling rates.
            if ((_wisize < 2)) {
                _wisize = 2;
            }
            _wbuf = new float[(_wisize + 1)];
            for (int i = 0; i <= (_wisize - 1); i++) {
                // Hamming window.
                _wbuf[i] = ((float)(0.54 - (0.46 * System.Math.Cos(((2 * System.Math.PI * i) / (_wisize - 1))))));
            }
        }
        
        /// <summary>
        /// Sets _dbnorm from the highest energy (sum of squares plus one) over windows in the
        /// viewed range. A peak energy of 1,000,000 gives 60 + 6 − 50 = 16 dB, so a bin reading 66
        /// dB maps to the top of the scale.
        /// </summary>
        private void calcfloor() {
            int i;
            // Starting at 1 keeps the logarithm at or above zero for silent or empty ranges.
            double maxsmp = 1;
            double fftsum = 0;
            int first = _firstsample;
            // Last window start that still leaves a full window plus one sample inside both the
            // viewed range and the data; if either is smaller than that, the loop runs no times
            // and the floor comes from maxsmp = 1.
            int last = (System.Math.Min((_firstsample + _numsamples), _data.Length) 
                        - (_wisize + 1));
            // Windows overlap by half.
            int increment = _wisize / 2;
            for (i = first; i <= last; i = (i + increment)) {
                // Each window's sum begins at 1, matching maxsmp's starting value.
                fftsum = 1;
                for (int k = 0; k <= (_wisize - 1); k++) {
                    fftsum = (fftsum + (_data[(i + k)] * _data[(i + k)]));
                }
                if ((fftsum > maxsmp)) {
                    maxsmp = fftsum;
                }
            }
            _dbnorm = ((float)(((10 * System.Math.Log10(maxsmp)) 
                            + 6 - 50)));
        }
        
        /// <summary>
        /// Fills sbuf with _wisize samples starting at ssamp, each multiplied by the window, then
        /// zeros up to _fftsize; sbuf must hold at least _fftsize elements.
        /// </summary>
        private void getwindow(int ssamp, ref float[] sbuf) {
            int i;
            for (i = 0; i <= (_wisize - 1); i++) {
                // Indices before the start or past the end of the data read as zero, so columns
                // near the edges still get a full window.
                if (((0 <= ssamp) 
                            && (ssamp < _data.Length))) {
                    sbuf[i] = (_data[ssamp] * _wbuf[i]);
                }
                else {
                    sbuf[i] = 0F;
                }
                ssamp = (ssamp + 1);
            }
            for (i = _wisize; i <= (_fftsize - 1); i++) {
                sbuf[i] = 0F;
            }
        }
        
        /// <summary>
        /// In-place complex FFT over nn points stored as interleaved real and imaginary pairs from
        /// index 1, so data needs elements 1..2*nn and nn must be a power of two. The first loop
        /// reorders the pairs by bit-reversed index; the second merges transforms of doubling
        /// length with butterflies.
        /// </summary>
        private void four1(ref float[] data, int nn) {
            int n;
            int mmax;
            int m;
            int j;
            int istep;
            int i;
            double wtemp;
            double wr;
            double wpr;
            double wpi;
            double wi;
            double theta;
            float tempr;
            float tempi;
            n = (nn << 1);
            j = 1;
            for (i = 1; (i <= (n - 1)); i = (i + 2)) {
                if ((j > i)) {
                    tempr = data[j];
                    data[j] = data[i];
                    data[i] = tempr;
                    tempr = data[(j + 1)];
                    data[(j + 1)] = data[(i + 1)];
                    data[(i + 1)] = tempr;
                }
                m = (n >> 1);
                while (((m >= 2) 
                            && (j > m))) {
                    j = (j - m);
                    m = (m >> 1);
                }
                j = (j + m);
            }
            mmax = 2;
            // mmax is the length in array elements of the transforms being merged: 2, 4 and so on
            // up to n.
            while ((n > mmax)) {
                istep = (2 * mmax);
                theta = (2 * System.Math.PI / mmax);
                wtemp = System.Math.Sin((0.5 * theta));
                // Twiddle factors advance by a trigonometric recurrence instead of calling Sin and
                // Cos for every m.
                wpr = (-2.0 * (wtemp * wtemp));
                wpi = System.Math.Sin(theta);
                wr = 1.0;
                wi = 0.0;
                for (m = 1; (m <= (mmax - 1)); m = (m + 2)) {
                    
                    for (i = m; (i <= n); i = (i + istep)) {
                        j = (i + mmax);
                        tempr = ((float)(((wr * data[j]) - (wi * data[(j + 1)]))));
                        tempi = ((float)(((wr * data[(j + 1)]) + (wi * data[j]))));
                        data[j] = (data[i] - tempr);
                        data[(j + 1)] = (data[(i + 1)] - tempi);
                        data[i] = (data[i] + tempr);
                        data[(i + 1)] = (data[(i + 1)] + tempi);
                    }
                    wtemp = wr;
                    wr = (((wtemp * wpr) - (wi * wpi)) 
                                    + wr);
                    wi = (((wi * wpr) + (wtemp * wpi)) 
                                    + wi);
                }
                mmax = istep;
            }
        }
        
        /// <summary>
        /// Turns n real samples (n a power of two) into n/2 bin amplitudes in mag, each the square
        /// root of re² + im². The samples are packed as n/2 complex values, transformed by four1,
        /// then separated into the spectrum of the real signal.
        /// </summary>
        public void RealFFTPower(ref float[] sig, ref float[] mag, int n) {
            double c1 = 0.5;
            double c2;
            double theta;
            // One-based workspace for four1, which reads indices 1..n.
            float[] xtemp = new float[n + 1 + 1];
            int j;
            int nOver2;
            int i;
            int i1;
            int i2;
            int i3;
            int i4;
            double wtemp;
            double wr;
            double wpr;
            double wpi;
            double wi;
            double h1r;
            double h1i;
            double h2r;
            double h2i;
            int np3;
            for (j = 1; (j <= n); j++) {
                xtemp[j] = sig[(j - 1)];
            }
            nOver2 = n >> 1;
            theta = System.Math.PI / nOver2;
            c2 = -0.5;
            four1(ref xtemp, nOver2);
            wtemp = System.Math.Sin(0.5 * theta);
            wpr = -2.0 * wtemp * wtemp;
            wpi = System.Math.Sin(theta);
            wr = 1.0 + wpr;
            wi = wpi;
            np3 = 2 * nOver2 + 3;
            // Each pass combines bin i with its mirror index, so the two halves of the packed
            // transform become the true spectrum.
            for (i = 2; (i <= (nOver2 / 2)); i++) {
                i1 = i + i - 1;
                i2 = 1 + i1;
                i3 = np3 - i2;
                i4 = 1 + i3;
                h1r = c1 * (xtemp[i1] + xtemp[i3]);
                h1i = c1 * (xtemp[i2] - xtemp[i4]);
                h2r = -c2 * (xtemp[i2] + xtemp[i4]);
                h2i = c2 * (xtemp[i1] - xtemp[i3]);
                xtemp[i1] = ((float)((h1r + wr * h2r - wi * h2i)));
                xtemp[i2] = ((float)((h1i + wr * h2i + wi * h2r)));
                xtemp[i3] = ((float)((h1r - wr * h2r + wi * h2i)));
                xtemp[i4] = ((float)((-h1i + wr * h2i + wi * h2r)));
                wtemp = wr;
                wr = wtemp * wpr - wi * wpi + wr;
                wi = wi * wpr + wtemp * wpi + wi;
            }
            // The zero-frequency and highest-frequency terms, both real, are packed into the first
            // pair.
            h1r = xtemp[1];
            xtemp[1] = ((float)((h1r + xtemp[2])));
            xtemp[2] = ((float)((h1r - xtemp[2])));
            // mag receives indices 0..n/2−1; entries above those are left unchanged.
            for (j = 0; (j <= (nOver2 - 1)); j++) {
                mag[j] = ((float)(System.Math.Sqrt((xtemp[(2 * j + 1)] * xtemp[(2 * j + 1)]) 
                                + (xtemp[(2 * j + 2)] * xtemp[(2 * j + 2)]))));
            }
        }
        
        /// <summary>
        /// Clears the clip area, draws a raised border and fills the content rectangle, inset 5
        /// pixels, with ForeColor; with no data that is all that shows.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
            System.Drawing.Graphics gp = e.Graphics;
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(this.BackColor)) {
                gp.FillRectangle(brush, e.ClipRectangle);
            }
            System.Windows.Forms.ControlPaint.DrawBorder3D(gp, this.DisplayRectangle, System.Windows.Forms.Border3DStyle.Raised);
            _crect = this.DisplayRectangle;
            _crect.Inflate(-5, -5);
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(this.ForeColor)) {
                gp.FillRectangle(brush, _crect);
            }
            if ((!_datainit)) {
                return;
            }
            // calcwindow must follow the assignment of _crect, and calcfloor needs the window size
            // it sets.
            calcwindow();
            calcfloor();
            System.Drawing.Color[] coltable;
            System.Drawing.SolidBrush[] graybrush;
            System.Drawing.Bitmap bitmap;
            System.Runtime.InteropServices.GCHandle hBits;
            // Rows are padded to a multiple of 4 pixels; for a width of 101 the row holds 104
            // entries, plus one extra column.
            int[,] buf = new int[(_crect.Height + 1), (4 * ((_crect.Width + 3) / 4) + 1)];
            graybrush = new System.Drawing.SolidBrush[17];
            for (int k = 0; k <= 15; k++) {
                graybrush[k] = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb((255 - (15 * k)), (255 - (15 * k)), (255 - (15 * k))));
            }
            graybrush[16] = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
            coltable = new System.Drawing.Color[17];
            // coltable holds sixteen grays from 255 down to 30 in steps of 15, with black at index
            // 16; its ARGB values become the pixels.
            for (int k = 0; k <= 15; k++) {
                coltable[k] = System.Drawing.Color.FromArgb((255 - (15 * k)), (255 - (15 * k)), (255 - (15 * k)));
            }
            coltable[16] = System.Drawing.Color.Black;
            float[] sbuf;
            float[] mag;
            sbuf = new float[(_fftsize + 1)];
            mag = new float[(_fftsize + 1)];
            for (int x = 0; x <= (_crect.Width - 1); x++) {
                // Window starts step proportionally across the range so the last column's window
                // ends near its end: with FirstSample 0, NumSamples 10000, window 256 and width
                // 500, column 250 starts at round(250 × 9744 / 500) = 4872.
                int samp = ((int)(System.Math.Round((_firstsample + ((x * (_numsamples - _wisize)) / ((double)(_crect.Width)))))));
                double fy;
                getwindow(samp, ref sbuf);
                // The transform covers the whole of sbuf, yielding fftsize/2 bins.
                RealFFTPower(ref sbuf, ref mag, _fftsize);
                for (int y = 0; y <= (_crect.Height - 1); y++) {
                    // Level relative to the floor, clamped below to 0..50, so fy = 25 gives color
                    // index 8, gray 135.
                    fy = ((20 * System.Math.Log10(mag[y])) 
                                    - _dbnorm);
                    if ((fy < 0)) {
                        fy = 0;
                    }
                    if ((fy > 50)) {
                        fy = 50;
                    }
                    // Maps the clamped 0..50 dB onto the 17 grays, white for silence; bin 0 goes on
                    // the bottom row.
                    buf[(_crect.Height - 1 - y), x] = coltable[((int)(System.Math.Round(((fy * 16) / 50))))].ToArgb();
                }
                gp.FillRectangle(System.Drawing.Brushes.Red, (_crect.Left + x), (_crect.Height - 1), 1, 1);
            }
            // The array must stay pinned while the Bitmap reads from its address, so the handle is
            // freed only after DrawImage, or when it fails.
            hBits = System.Runtime.InteropServices.GCHandle.Alloc(buf, System.Runtime.InteropServices.GCHandleType.Pinned);
            try {
                // The stride is the length of one row of buf in bytes.
                using (bitmap = new System.Drawing.Bitmap(_crect.Width, _crect.Height, (4 * buf.GetLength(1)), System.Drawing.Imaging.PixelFormat.Format32bppRgb, hBits.AddrOfPinnedObject())) {
                    gp.DrawImage(bitmap, _crect);
                }
            }
            finally {
                hBits.Free();
            }
            // Releases each of the seventeen brushes created above.
            for (int k = 0; k <= 16; k++) {
                graybrush[k].Dispose();
            }
        }
    }
}
