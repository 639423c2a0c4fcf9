using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;

namespace OBSController
{
    /// <summary>
    /// Niveau des micros dans Windows (API Core Audio via NAudio) : garde le pic le plus
    /// haut des périphériques de capture suivis entre deux lectures. Sans périphérique ou
    /// sans accès à Core Audio, la sonde le dit (DeviceAvailable / MeasurementAvailable)
    /// au lieu de lever une exception.
    /// </summary>
    internal sealed class AudioLevelProbe : IDisposable
    {
        private readonly object _lock = new object();
        private MMDeviceEnumerator? _enumerator;
        private bool _enumeratorFailed;
        private List<string?> _targetIds = new List<string?> { null };
        private List<MMDevice>? _devices;
        private float _peak;

        /// <summary>Au moins un des micros suivis existe et est actif dans Windows.</summary>
        public bool DeviceAvailable { get; private set; }

        /// <summary>Le dernier prélèvement a pu lire un niveau.</summary>
        public bool MeasurementAvailable { get; private set; }

        /// <summary>Prélève le niveau des micros suivis et garde le pic le plus haut.</summary>
        public void Sample()
        {
            lock (_lock)
            {
                // Tant qu'aucun micro n'est trouvé, on le recherche à chaque prélèvement (micro branché entre-temps).
                var devices = _devices = _devices?.Count > 0 ? _devices : ResolveDevices();
                DeviceAvailable = devices.Count > 0;
                bool measured = false;
                foreach (var device in devices)
                {
                    try
                    {
                        float value = device.AudioMeterInformation.MasterPeakValue;
                        measured = true;
                        if (value > _peak) _peak = value;
                    }
                    catch
                    {
                        // Périphérique débranché entre-temps : on le recherche au prochain passage.
                        _devices = null;
                    }
                }
                MeasurementAvailable = measured;
            }
        }

        /// <summary>Rend le pic mesuré depuis la lecture précédente et le remet à zéro.</summary>
        public float ReadAndResetPeak()
        {
            lock (_lock)
            {
                float peak = _peak;
                _peak = 0f;
                return peak;
            }
        }

        /// <summary>Micros à suivre, par device_id d'OBS (vide ou "default" = micro par défaut de Windows).</summary>
        public void SetTargetDeviceIds(List<string?> deviceIds)
        {
            lock (_lock)
            {
                if (deviceIds.SequenceEqual(_targetIds)) return;
                _targetIds = deviceIds.ToList();
                _devices = null;
            }
        }

        /// <summary>Le micro désigné par ce device_id existe et est actif dans Windows.</summary>
        public bool IsTargetAvailable(string? deviceId)
        {
            lock (_lock)
            {
                return FindDevice(deviceId) != null;
            }
        }

        private List<MMDevice> ResolveDevices()
        {
            var devices = new List<MMDevice>();
            foreach (var id in _targetIds)
            {
                var device = FindDevice(id);
                if (device != null && !devices.Any(d => d.ID == device.ID))
                    devices.Add(device);
            }
            return devices;
        }

        private MMDevice? FindDevice(string? deviceId)
        {
            var enumerator = GetEnumerator();
            if (enumerator == null) return null;
            try
            {
                MMDevice device = string.IsNullOrWhiteSpace(deviceId) || deviceId.Equals("default", StringComparison.OrdinalIgnoreCase)
                    ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console)
                    : enumerator.GetDevice(deviceId);
                return device != null && device.State == DeviceState.Active ? device : null;
            }
            catch
            {
                return null;
            }
        }

        private MMDeviceEnumerator? GetEnumerator()
        {
            if (_enumerator == null && !_enumeratorFailed)
            {
                try
                {
                    _enumerator = CreateEnumerator();
                }
                catch
                {
                    // Pas d'accès à Core Audio sur ce poste : aucun micro mesurable.
                    _enumeratorFailed = true;
                }
            }
            return _enumerator;
        }

        private static MMDeviceEnumerator CreateEnumerator() => new MMDeviceEnumerator();

        public void Dispose()
        {
            lock (_lock)
            {
                _devices = null;
                try { _enumerator?.Dispose(); } catch { }
                _enumerator = null;
            }
        }
    }
}
