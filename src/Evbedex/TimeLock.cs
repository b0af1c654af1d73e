/*
 * Enforces a fixed expiry date when a TimeLock is constructed. Once the date has passed, or once a
 * marker value exists under HKLM, it writes the marker if it is missing, runs TimeLockExpiredForm,
 * and then throws TimeLockExpiredException carrying the short expiry date. Within the warning
 * window it builds a TimeLockWarningForm instead.
 */
using System;
using System.Windows.Forms;
using Evbedex.GUI;
using Microsoft.Win32;


namespace Evbedex
{
    public class TimeLock
    {
        public const string DOWNLOAD_URL = "http://www.vendor.example/";
        private const bool ENABLE_REGISTRY = true;
        private const string REGISTRY_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\FLSDnet";
        private const string REGISTRY_VALUE = "SmoothScrolling";

        private DateTime currentTime;
        private DateTime warningTime;
        private DateTime expDate;
        /// <summary>
        /// Once the marker exists, every later TimeLock counts as expired, even if the clock is set
        /// back.
        /// </summary>
        private bool regMarkedExpired = false;

        public TimeLock(DateTime expirationDate, int daysOutWarning)
        {
            expDate = expirationDate;
            currentTime = DateTime.Now;

            TimeSpan diff = new TimeSpan(0, 0, 0, 0, 0); // difference of 0 days, 0 seconds
            if (daysOutWarning > 0)
            {
                // For example, an expiry at midnight on the 10th with 3 warning days gives a
                // warning time of 00:00:00.001 on the 6th.
                diff = new TimeSpan(daysOutWarning, 23, 59, 59, 999); // 1 millisecond before midnight
            }

            warningTime = expDate.Subtract(diff);

            regMarkedExpired = registryExpired();
            if (currentTime > expDate || regMarkedExpired == true)
            {
                if (regMarkedExpired == false)
                    markRegistry();
                // Application.Run blocks until the form closes, and only then is the exception
                // thrown.
                Application.Run(new TimeLockExpiredForm(expDate));
                throw new TimeLockExpiredException("" + expDate.ToShortDateString());
            }
            if (currentTime >= warningTime) // have less than daysOutWarning days to go days before expiration
            {
                TimeLockWarningForm warn = new TimeLockWarningForm(expDate);
            }
        }

        private void markRegistry()
        {
            RegistryKey softKey = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY);

            softKey.SetValue(REGISTRY_VALUE, "true");
        }

        private bool registryExpired()
        {
            RegistryKey softKey = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY);
            if (softKey == null)
                return false;

            // Any value counts as the expired mark; its contents are not checked.
            string value = (string)softKey.GetValue(REGISTRY_VALUE, null);
            if (value == null)
                return false;
            else
                return true;
        }
    }

    public class TimeLockExpiredException : System.Exception
    {
        public TimeLockExpiredException()
        {
        }

        public TimeLockExpiredException(string message)
            : base(message)
        {
        }

        public TimeLockExpiredException(string message, System.Exception inner)
            : base(message, inner)
        {
        }
    }
}
