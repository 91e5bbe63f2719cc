/*
 * Holds the single shared Configuration, built lazily under a lock, and wraps the secure-storage
 * reads and writes it uses.
 */
using Xamarin.Essentials;
using System;
using JalmeRix.Service;

namespace JalmeRix.Config
{
    public class ConfigurationStatic
    {
        static readonly object obj;
        static Configuration configuration;

        static ConfigurationStatic()
        {
            obj = new object();

        }

        public static Configuration Instance
        {
            get
            {
                lock (obj)
                {
                    if (configuration == null)
                    {
                        configuration = new Configuration();
                    }
                    return configuration;
                }
            }
        }

        public static void Reload()
        {
            // The Configuration is built outside the lock, so the storage reads don't hold it.
            // Readers keep the old instance until the swap.
            Configuration temp = new Configuration();
            lock (obj)
            {
                configuration = temp;
            }
        }

        public static void Reset()
        {
            lock (obj)
            {
                configuration.Authenticators = new System.Collections.ObjectModel.ObservableCollection<JalmeRix.Auth.OtpToken>();
                configuration.Messages = new System.Collections.ObjectModel.ObservableCollection<JalmeRix.Model.NotificationMessage>();
                configuration.Login.RemoveAll();
                configuration.AppSettings.Clear();
            }
        }

        public static string Get(string key)
        {
            try
            {
                // This blocks on the async read. A missing value, an empty value or an exception
                // all yield "".
                string value = SecureStorage.GetAsync(key).Result;
                return string.IsNullOrEmpty(value) ? "" : value;
            }
            catch (Exception e)
            {
                PsLog.Instance.WriteLine("GetSecureStorage - " + e.Message);
            }
            return "";
        }

        public static void Set(string key, string value)
        {
            try
            {
                // The task is not awaited, so the write may finish after Set returns and its
                // failures are not seen here. The catch covers only exceptions thrown before the
                // task is returned.
                SecureStorage.SetAsync(key, value);
            }
            catch (Exception) { }
        }
    }
}
