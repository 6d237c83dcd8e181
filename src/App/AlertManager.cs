/*
 * Produces alerts for trading signals in three ways, each with its own on/off field: short
 * synthesized tones, notification balloons through the host-supplied ShowBalloon callback, and CSV
 * rows appended to files. Play picks two tones from the signal direction and kind, BuildWav
 * renders them as an in-memory 16-bit mono WAV, and PlayWavBytes plays it. Log writes one row per
 * signal to LogPath, while LogPush writes push results to push_log.csv in the same directory.
 * Sound and file errors are swallowed, so an alert never throws to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ChanAlert.Core;

namespace ChanAlert.App {
    public class AlertManager {
        public bool SoundEnabled = true;
        public bool BalloonEnabled = true;
        public bool LogEnabled = true;
        public string LogPath = "";

        /// <summary>
        /// Supplied by the host with title, text and a buy flag; while it is null, Notify and
        /// Notify2 show nothing.
        /// </summary>
        public Action<string, string, bool> ShowBalloon;
        private DateTime _lastSound = DateTime.MinValue;
        private readonly object _lock = new object();

        [DllImport("winmm.dll", EntryPoint = "PlaySound")]
        private static extern bool PlaySound(byte[] data, IntPtr hMod, uint flags);
        private const uint SND_ASYNC = 0x0001, SND_MEMORY = 0x0004, SND_NODEFAULT = 0x0002;
        private static void PlayWavBytes(byte[] wav) {
            if (wav == null || wav.Length == 0) return;
            // SND_ASYNC returns before playback ends and SND_MEMORY plays straight from the array,
            // so the static _wavKeep holds the buffer beyond this call. SND_NODEFAULT stops the
            // system default sound from playing on failure. If PlaySound returns false or throws,
            // SoundPlayer is tried instead, and _playerKeep keeps that player referenced during
            // its asynchronous Play.
            try { _wavKeep = wav; if (PlaySound(wav, IntPtr.Zero, SND_MEMORY | SND_ASYNC | SND_NODEFAULT)) return; } catch {}
            try { _playerKeep = new System.Media.SoundPlayer(new System.IO.MemoryStream(wav)); _playerKeep.Play(); } catch {}
        }
        private static byte[] _wavKeep; private static System.Media.SoundPlayer _playerKeep;

        public void Play(SignalKind kind) {
            if (!SoundEnabled) return;
            // A sound within 1200 ms of the previous one is dropped; the lock makes the check and
            // the timestamp update atomic across threads.
            lock (_lock) { if ((DateTime.Now - _lastSound).TotalMilliseconds < 1200) return; _lastSound = DateTime.Now; }
            bool buy = Signal.IsBuy(kind);
            // Major kinds get their own pairs: buy major rises 880 to 1320 Hz and buy minor 660 to
            // 880. Sell major falls 660 to 440 and sell minor 440 to 330. Major durations are 130
            // and 200 ms, minor 160 and 150 ms.
            bool major = kind == SignalKind.Buy1 || kind == SignalKind.Sell1 || kind == SignalKind.Buy3 || kind == SignalKind.Sell3;
            double f1, f2;
            if (buy) { f1 = major ? 880 : 660; f2 = major ? 1320 : 880; }
            else { f1 = major ? 660 : 440; f2 = major ? 440 : 330; }
            int d1 = major ? 130 : 160, d2 = major ? 200 : 150;
            try { PlayWavBytes(BuildWavBytes(new[] { f1, f2 }, new[] { d1, d2 })); } catch {}
        }

        public void PlayTest() {
            try { PlayWavBytes(BuildWavBytes(new double[] { 660, 880, 1320 }, new[] { 120, 120, 180 })); } catch {}
        }
        private static byte[] BuildWavBytes(double[] freqs, int[] durationsMs) {
            var ms = BuildWav(freqs, durationsMs);
            return ms.ToArray();
        }

        private static MemoryStream BuildWav(double[] freqs, int[] durationsMs) {
            const int sampleRate = 22050;
            var samples = new List<short>();
            for (int k = 0; k < freqs.Length; k++) {
                // Time restarts at zero for each tone, and the sample count uses integer division,
                // so 130 ms at 22050 Hz gives 2866 samples.
                int n = sampleRate * durationsMs[k] / 1000;
                double dur = durationsMs[k] / 1000.0;
                for (int i = 0; i < n; i++) {
                    double t = i / (double)sampleRate;
                    // Linear rise over the first 8 ms, then exponential decay reaching e^-2.2,
                    // about 0.11, at the tone's end; scaled by an 11000 peak, samples stay well
                    // inside the short range.
                    double env = Math.Min(1.0, t / 0.008) * Math.Exp(-2.2 * t / dur);
                    double s = Math.Sin(2 * Math.PI * freqs[k] * t) * env * 11000;
                    samples.Add((short)s);
                }
            }
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            int dataSize = samples.Count * 2;
            // A 44-byte PCM header: the RIFF size is 36 plus the data bytes, and the fmt chunk is
            // 16 bytes. It declares format 1, one channel, the sample rate, byte rate rate*2,
            // block align 2 and 16 bits. Char arrays are written as single ASCII bytes by
            // BinaryWriter's default UTF-8 encoding.
            bw.Write(new[] { 'R', 'I', 'F', 'F' });
            bw.Write(36 + dataSize);
            bw.Write(new[] { 'W', 'A', 'V', 'E' });
            bw.Write(new[] { 'f', 'm', 't', ' ' });
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(sampleRate);
            bw.Write(sampleRate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(new[] { 'd', 'a', 't', 'a' });
            bw.Write(dataSize);
            foreach (var s in samples) bw.Write(s);
            bw.Flush();
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Passes title and text through unchanged, honoring the same switch and null-callback
        /// checks as Notify.
        /// </summary>
        public void Notify2(string title, string text, bool buy) {
            if (!BalloonEnabled) return;
            if (ShowBalloon == null) return;
            ShowBalloon(title, text, buy);
        }

        public void Notify(string code, string name, SignalKind kind, string period, double price, string detail, bool resonance) {
            if (!BalloonEnabled) return;
            if (ShowBalloon == null) return;
            // The title reads name, code, two spaces, then the kind name, prefixed with the
            // resonance tag when resonance is set; the body has period and price to two decimals,
            // any detail line and the current time.
            string head = resonance ? "【多周期共振】" + Signal.KindName(kind) : Signal.KindName(kind);
            string title = name + " " + code + "  " + head;
            var sb = new StringBuilder();
            sb.Append(period).Append("  @").Append(price.ToString("F2"));
            if (resonance) sb.Append("   ★多周期共振");
            sb.AppendLine();
            if (!string.IsNullOrEmpty(detail)) sb.AppendLine(detail);
            sb.Append(DateTime.Now.ToString("HH:mm:ss"));
            bool buy = Signal.IsBuy(kind);
            ShowBalloon(title, sb.ToString(), buy);
        }

        // 推送结果单独落一个文件，方便排查为什么没报警
        public void LogPush(string msg) {
            try {
                if (string.IsNullOrEmpty(msg)) return;
                // Messages reporting push as disabled or not configured are skipped. The file
                // lives beside LogPath and is written even when LogEnabled is false, but nothing
                // is written when LogPath yields no directory.
                if (msg.IndexOf("推送未开启") >= 0 || msg.IndexOf("未配置") >= 0) return;
                string dir = Path.GetDirectoryName(LogPath);
                if (string.IsNullOrEmpty(dir)) return;
                string f = Path.Combine(dir, "push_log.csv");
                bool don = File.Exists(f);
                var sb = new StringBuilder();
                if (!don) sb.AppendLine("时间,结果");
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
                sb.Append(Escape(msg)).Append("\r\n");
                // The header row is added only when the file does not exist yet; text is appended
                // as UTF-8 with a byte order mark.
                File.AppendAllText(f, sb.ToString(), new UTF8Encoding(true));
            } catch {}
        }

        public void Log(string code, string name, SignalKind kind, string period, DateTime time, double price, string detail, bool resonance) {
            // Only the name and detail columns go through Escape; the time uses minute precision
            // and the price four decimals.
            if (!LogEnabled || string.IsNullOrEmpty(LogPath)) return;
            try {
                bool exists = File.Exists(LogPath);
                var sb = new StringBuilder();
                if (!exists) sb.AppendLine("记录时间,代码,名称,周期,信号方向,信号类型,信号时间,价格,多周期共振,说明");
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
                sb.Append(code).Append(',');
                sb.Append(Escape(name)).Append(',');
                sb.Append(period).Append(',');
                sb.Append(Signal.IsBuy(kind) ? "买入" : "卖出").Append(',');
                sb.Append(Signal.KindName(kind)).Append(',');
                sb.Append(time.ToString("yyyy-MM-dd HH:mm")).Append(',');
                sb.Append(price.ToString("F4")).Append(',');
                sb.Append(resonance ? "是" : "").Append(',');
                sb.Append(Escape(detail));
                sb.AppendLine();
                File.AppendAllText(LogPath, sb.ToString(), new UTF8Encoding(true));
            } catch {}
        }

        /// <summary>
        /// After doubling quotes, a field is wrapped only if it contains a comma or quote, so a"b
        /// becomes "a""b"; null and empty both give an empty field.
        /// </summary>
        private static string Escape(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\"", "\"\"");
            if (s.IndexOf(',') >= 0 || s.IndexOf('\"') >= 0) return "\"" + s + "\"";
            return s;
        }
    }
}
