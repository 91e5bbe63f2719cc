/*
 * Provides one application-wide log that writes to a file only when enabled by the Debug app
 * setting, marked writeable and given a file name. AppendLine buffers messages until Flush writes
 * them in one go, while WriteLine writes at once. Both stamp each line with UTC time and share one
 * lock. Clear disables logging and deletes the file, Send hands the file to the platform email
 * service, and FileSize reports the size. Every method here except Debug swallows its exceptions.
 */
using JalmeRix.Config;
using JalmeRix.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xamarin.Forms;

namespace JalmeRix.Service
{
    public class PsLog
    {
        private const string KB = "kb";
        private const string MB = "mb";

        /// <summary>
        /// Read from configuration in the constructor; Clear sets it to false, and only a caller
        /// can set it back.
        /// </summary>
        public bool Enabled { get; set; }
        /// <summary>
        /// Until callers set both Writeable and FileName, WriteLine, AppendLine and Flush do
        /// nothing.
        /// </summary>
        public bool Writeable { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// 別のスレッドが同時書き込み時の不整合防止用lock取得オブジェクト
        /// </summary>
        private readonly object obj = new object();

        /// <summary>
        /// ログ一時保存用 StringBuilder
        /// </summary>
        private StringBuilder Logger { get; } = new StringBuilder();

        /// <summary>
        /// ログ機能 Enabled のみ指定
        /// </summary>
        private PsLog() 
        { 
            // Runs when Instance is first initialized, so the configuration must be loaded by
            // then.
            Enabled = ConfigurationStatic.Instance.AppSettings.Debug;
        }

        /// <summary>
        /// ログ機能のインスタンス
        /// </summary>
        public static PsLog Instance { get; } = new PsLog();

        /// <summary>
        /// DEBUG モードのみログ機能
        /// </summary>
        /// <param name="text">ログテキスト</param>
        [Conditional("DEBUG")]
        public static void Debug(string text)
        {
            // Goes to the console only, ignoring Enabled, Writeable and FileName.
            Console.WriteLine($"#### - {text}");
        }

        /// <summary>
        /// ログを直接ファイルに書き込む
        /// </summary>
        /// <param name="text">ログ記録メッセージ</param>
        public void WriteLine(string text)
        {
            try
            {
                if (Enabled && Writeable && !string.IsNullOrEmpty(FileName))
                {
                    lock (obj)
                    {
                        File.AppendAllText(FileName,$"{DateTime.UtcNow:yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'fff} - {text}\r\n");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ログをいったん StringBuilder に一時保存。Flush で Write する。
        /// </summary>
        /// <param name="text">ログメッセージ</param>
        public void AppendLine(string text)
        {
            try
            {
                // Messages logged while the checks fail are dropped, not kept for later.
                if (Enabled && Writeable && !string.IsNullOrEmpty(FileName))
                {
                    lock (obj)
                    {
                        Logger.AppendLine($"{DateTime.UtcNow:yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'fff} - {text}");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ファイルに書き込み
        /// </summary>
        public void Flush()
        {
            try
            {
                if (Enabled && Writeable && Logger.Length > 0 && !string.IsNullOrEmpty(FileName))
                {
                    lock (obj)
                    {
                        File.AppendAllText(FileName, Logger.ToString());
                        // Clearing inside the same lock as the write keeps a line appended by
                        // another thread from being lost between the write and the clear.
                        Logger.Clear();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ログクリア
        /// </summary>
        public void Clear()
        {
            try
            {
                // Disabling first makes later WriteLine, AppendLine and Flush calls do nothing,
                // even after the file is gone.
                Enabled = false;
                if (File.Exists(FileName))
                {
                    lock (obj)
                    {
                        File.Delete(FileName);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ログ E-Mail 送信
        /// </summary>
        public void Send()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    DependencyService.Get<IEmail>().Send(FileName);
                }
                else
                {
                    DependencyService.Get<IMessage>().ShortAlert("No log file");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ファイルサイズ計算、表示 KB/MB
        /// </summary>
        /// <returns>例) "10 kb"</returns>
        public string FileSize()
        {
            try
            {
                if (File.Exists(FileName))
                {
                    var fileInfo = new FileInfo(FileName);
                    var size = fileInfo.Length;
                    // Above 100,000,000 bytes, the file is deleted through Clear, which also turns
                    // logging off.
                    if(size > 100000000)
                    { 
                        /**** log size 100mb より大きい場合はクリア、サイズ表示不要 ********/
                        Clear();
                        return "0";
                    }
                    // Sizes over 10,000 bytes are shown in megabytes of 1,000,000 bytes, smaller
                    // ones in kilobytes of 1,000 bytes. Example: 2,500 bytes gives "2.5 kb", and
                    // 250,000 bytes gives "0.25 mb".
                    var divider = size > 10000 ? 1000000 : 1000;
                    return $"{(decimal)size/divider} {(divider == 1000000 ? MB : KB)}";
                }
            }
            catch (Exception)
            {
            }
            // Returned when the file does not exist or any step throws.
            return "0";
        }
    }

}
