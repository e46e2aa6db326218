/*
 * Loads settings from an INI file into public fields: serial port, sensor delays, auto-stirrer
 * level, update options and a 24-slot table mapping Xbe24 keyboard positions to ShortcutKey
 * values. The constructor sizes the table and then calls Read, which reassigns the fields from the
 * file. The MapKey pair translates between a position and a ShortcutKey.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using static CalveRio.Helpers.SelrafenPlant;

namespace CalveRio.Helpers
{
    public class Config
    {
        private readonly string FileName;

        public string PlcPort = "COM1";
        public int PlcSensorDelayOpen;
        public int PlcSensorDelayClose;
        public int PlcSensorDelayMW;
        public FillState PlcAutoStirrer = FillState.Half;

        public string UpdateUrl;
        public bool UpdateAuto = false;

        public ShortcutKey?[] Xbe24KeyMap;

        public Config(string filename)
        {
            FileName = filename;
            Xbe24KeyMap = new ShortcutKey?[24];
            Read();
        }

        public void Read()
        {
            try
            {
                var builder = new ConfigurationBuilder()
                    .AddIniFile(FileName);
                var config = builder.Build();

                // [plc]
                PlcPort = config["plc:port"] ?? "COM1";
                // A missing key yields zero, but non-numeric text makes int.Parse throw, ending in
                // the error dialog and shutdown below.
                PlcSensorDelayOpen = int.Parse(config["plc:sensor_delay_open"] ?? "0");
                PlcSensorDelayClose = int.Parse(config["plc:sensor_delay_close"] ?? "0");
                PlcSensorDelayMW = int.Parse(config["plc:sensor_delay_mw"] ?? "0");
                PlcAutoStirrer = Enum.Parse<FillState>(config["plc:auto_stirrer"] ?? "Half");

                // [update]
                UpdateUrl = config["update:url"];
                // A missing key gives null, which TrueValues lacks, so auto-update stays off;
                // lowercasing lets "Yes" or "ON" count.
                UpdateAuto = TrueValues.Contains(config["update:auto"]?.ToLower());

                // [xbe24]
                var xbe24 = config.GetSection("xbe24");
                for (var r = 'a'; r <= 'd';  r++)
                {
                    for (var c = 1; c <= 6; c++)
                    {
                        // Keys a1 to d6 fill 0..23 row by row; for example c4 gives 2 * 6 + 4 - 1
                        // = 15.
                        var n = (r - 'a') * 6 + c - 1;
                        var btn = xbe24[$"{r}{c}"]?.ToUpper();
                        // An absent key clears the slot; present text must match a ShortcutKey
                        // name, or Enum.Parse throws.
                        Xbe24KeyMap[n] = btn == null ? null : Enum.Parse<ShortcutKey>(btn);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Konfigurationsdatei konnte nicht gelesen werden:\n\n" + ex.Message,
                                "Konfigurationsdatei lesen",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        public ShortcutKey? MapKey(int n)
        {
            if (n < 0 || Xbe24KeyMap.Length <= n)
            {
                return null;
            }
            return Xbe24KeyMap[n];
        }

        public int? MapKey(ShortcutKey key)
        {
            // With duplicate mappings the first position wins.
            var n = Array.IndexOf(Xbe24KeyMap, key);
            return n == -1 ? null : n;
        }

        private static readonly string[] TrueValues = ["1", "true", "yes", "on" ];
    }
}
