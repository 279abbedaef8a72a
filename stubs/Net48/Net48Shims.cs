// Stand-in for the few .NET (Core) members that net48 lacks and the Polyfill package does not supply
// (see README, "Stand-ins"). Compiled into the program itself; every member only forwards to what
// .NET Framework 4.8 and BouncyCastle already have, so the program's own lines stay as they are.
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Windows.Forms
{
    /// <summary>The DPI modes of Application.SetHighDpiMode; net48 takes DPI awareness from the manifest.</summary>
    public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM with a 16-byte tag, on BouncyCastle; a wrong tag throws CryptographicException.</summary>
    public sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        public AesGcm(byte[] key, int tagSizeInBytes) { _key = (byte[])key.Clone(); _tagSize = tagSizeInBytes; }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            var outBuf = Run(true, nonce, plaintext, associatedData);
            Buffer.BlockCopy(outBuf, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(outBuf, plaintext.Length, tag, 0, _tagSize);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            var input = new byte[ciphertext.Length + _tagSize];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, _tagSize);
            byte[] outBuf;
            try { outBuf = Run(false, nonce, input, associatedData); }
            catch (InvalidCipherTextException ex) { throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex); }
            Buffer.BlockCopy(outBuf, 0, plaintext, 0, plaintext.Length);
        }

        private byte[] Run(bool encrypt, byte[] nonce, byte[] input, byte[]? aad)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce, aad));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
            return output;
        }

        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }
}

namespace GalriTro
{
    internal static class Net48Shims
    {
        private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new();

        extension(TextBox box)
        {
            /// <summary>The grey hint shown while the box is empty, drawn by a label laid over the box.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var l) ? l.Text : "";
                set
                {
                    if (!Placeholders.TryGetValue(box, out var hint))
                    {
                        hint = new Label { AutoSize = false, Dock = DockStyle.Fill, Cursor = Cursors.IBeam, BackColor = Color.Transparent };
                        hint.Click += (s, e) => box.Focus();
                        box.TextChanged += (s, e) => hint.Visible = box.TextLength == 0;
                        box.ForeColorChanged += (s, e) => hint.ForeColor = ControlPaint.Dark(box.ForeColor, 0.35f);
                        box.FontChanged += (s, e) => hint.Font = box.Font;
                        box.Controls.Add(hint);
                        Placeholders.Add(box, hint);
                    }
                    hint.Text = value ?? "";
                    hint.Font = box.Font;
                    hint.ForeColor = ControlPaint.Dark(box.ForeColor, 0.35f);
                    hint.Visible = box.TextLength == 0;
                }
            }
        }

        extension(Application)
        {
            /// <summary>net48 reads DPI awareness from the manifest; nothing to switch at run time.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }

        extension(Control control)
        {
            public IAsyncResult BeginInvoke(Action action) => control.BeginInvoke((Delegate)action);
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(Array)
        {
            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }

        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

        extension(Interlocked)
        {
            public static uint Increment(ref uint location) => unchecked((uint)Interlocked.Increment(ref Unsafe.As<uint, int>(ref location)));
        }
    }
}
