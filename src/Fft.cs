namespace GalriTro;

/// <summary>
/// FFT complex radix-2, in loc, pe tablouri separate re[]/im[] de lungime n (putere a lui 2).
/// Forward nu scaleaza: X[k] = Σ x[t]·e^(−2πikt/n); Inverse imparte la n, deci
/// Inverse(Forward(x)) == x. Bin-urile sunt in ordinea naturala (DC la 0, Nyquist la n/2).
/// </summary>
internal sealed class Fft
{
    private readonly int _n;
    private readonly int[] _rev;
    private readonly double[] _cos, _sin;

    public Fft(int n)
    {
        _n = n;
        int bits = 0;
        while ((1 << bits) < n) bits++;
        _rev = new int[n];
        for (int i = 0; i < n; i++)
        {
            int r = 0;
            for (int b = 0; b < bits; b++) if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);
            _rev[i] = r;
        }
        _cos = new double[n / 2];
        _sin = new double[n / 2];
        for (int k = 0; k < n / 2; k++)
        {
            _cos[k] = Math.Cos(2 * Math.PI * k / n);
            _sin[k] = Math.Sin(2 * Math.PI * k / n);
        }
    }

    public void Forward(double[] re, double[] im) => Transform(re, im, -1);

    public void Inverse(double[] re, double[] im)
    {
        Transform(re, im, +1);
        double s = 1.0 / _n;
        for (int i = 0; i < _n; i++) { re[i] *= s; im[i] *= s; }
    }

    /// <summary>Cooley-Tukey iterativ; sign = −1 pentru directa, +1 pentru inversa.</summary>
    private void Transform(double[] re, double[] im, int sign)
    {
        for (int i = 0; i < _n; i++)
        {
            int j = _rev[i];
            if (j > i)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (int len = 2; len <= _n; len <<= 1)
        {
            int half = len >> 1, step = _n / len;
            for (int start = 0; start < _n; start += len)
            {
                for (int k = 0; k < half; k++)
                {
                    double wr = _cos[k * step], wi = sign * _sin[k * step];
                    int a = start + k, b = a + half;
                    double tr = re[b] * wr - im[b] * wi;
                    double ti = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                }
            }
        }
    }
}
