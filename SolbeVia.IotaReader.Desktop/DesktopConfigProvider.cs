/*
 * Stores the reader's user and display preferences in the application's user settings, converting
 * what the settings cannot hold directly: the password as comma-separated byte numbers and the
 * enum options as bytes. Nothing is persisted until Save is called.
 */
using SolbeVia.IotaReader.Desktop.Properties;
using System;
using System.Linq;
using SolbeVia.IotaReader.Common;

namespace SolbeVia.IotaReader.Desktop
{
    public class DesktopConfigProvider : IConfigProvider
    {
        private readonly Settings _settings = new Settings();

        public string Username
        {
            get { return _settings.Username; }
            set { _settings.Username = value; }
        }

        public string UserId
        {
            get { return _settings.UserId; }
            set { _settings.UserId = value; }
        }

        /// <summary>
        /// Bytes {3, 40, 255} are stored as "3,40,255" and parsed back into the same array; an
        /// empty or whitespace setting reads as null.
        /// </summary>
        public byte[] Password
        {
            get
            {
                // Reload re-reads persisted values and drops unsaved assignments on this instance,
                // so after setting Password or Zoom without Save the getter returns the stored
                // value. Each provider owns its own Settings object and one is made per resolve,
                // so Reload is what lets one instance see what another saved.
                _settings.Reload();
                return (string.IsNullOrWhiteSpace(_settings.Password))
                    ? null
                    : Array.ConvertAll(_settings.Password.Split(','), byte.Parse);
            }
            set
            {
                _settings.Password = (value == null)
                    ? null
                    : string.Join(",", value.Select(x => x.ToString()).ToArray());
            }
        }

        public Languages SelectedLanguage
        {
            get { return _settings.SelectedLanguage; }
            set { _settings.SelectedLanguage = value; }
        }

        public BodyClass BodyClass
        {
            get
            {
                _settings.Reload();
                return (BodyClass)_settings.BodyClass;
            }
            set { _settings.BodyClass = (byte)value; }
        }

        public decimal Zoom
        {
            get
            {
                _settings.Reload();
                return _settings.Zoom;
            }
            set { _settings.Zoom = value; }
        }

        public string Font
        {
            get
            {
                _settings.Reload();
                return _settings.Font;
            }
            set { _settings.Font = value; }
        }

        public TextAlign TextAlign
        {
            get
            {
                _settings.Reload();
                return (TextAlign)_settings.TextAlign;
            }
            set { _settings.TextAlign = (byte)value; }
        }

        public void Save()
        {
            _settings.Save();
        }
    }
}
