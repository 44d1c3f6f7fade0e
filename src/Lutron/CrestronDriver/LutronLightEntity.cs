/*
 * Presents a lighting zone as a light: its commands go to the controller, and its state comes back
 * through ApplyState. ApplyZone sets the relay, dimmable and CCT flags from the load type, and
 * published level and temperature changes update the tile icon and status. Slider requests for
 * level and colour temperature are published at once but sent only after a 250 ms quiet period;
 * while a value is pending, processor reports of it are ignored. Circadian mode, for CCT zones
 * only, takes a target temperature from the platform clock and sends it when the light is on and
 * the target differs by at least 50 K. Blocked() refuses the level, colour and circadian commands,
 * and Resync re-sends the current values.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Lutron.Core;

namespace EvvoNia.Lutron.CrestronDriver
{
    /// <summary>
    /// A Lutron zone. Shows as a dimmer, a relay or a tunable CCT light, according to what the
    /// processor says the load is. The level and the colour temperature are kept apart: a level
    /// change leaves the colour temperature alone.
    /// </summary>
    internal sealed class LutronLightEntity : LutronChildEntity
    {
        /// <summary>
        /// Bounds of the colorTemperature property; requested values are clamped into them.
        /// </summary>
        public const int MinKelvin = 1400;
        public const int MaxKelvin = 10000;
        /// <summary>
        /// Fade for UI-driven changes and for an immediate circadian update; CircadianFadeSeconds
        /// is used when ApplyCircadian runs with immediate false.
        /// </summary>
        public const double UiFadeSeconds = 1;
        public const double CircadianFadeSeconds = 10;

        /// <summary>
        /// Slider changes wait this long after the last one before being sent, so a drag sends one
        /// value rather than every step.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// One-shot timers, created stopped and restarted by each SetLevel or SetColorTemperature;
        /// they run FlushLevel and FlushKelvin on a thread-pool thread.
        /// </summary>
        private readonly Timer _levelTimer;
        private readonly Timer _kelvinTimer;

        private LutronZone _zone;
        private double _level;
        /// <summary>
        /// Last level above zero, which TurnOn uses to restore the previous brightness; 100 until
        /// the light has been seen on.
        /// </summary>
        private double _lastOnLevel = 100;
        /// <summary>
        /// Starting colour temperature, kept until the processor reports one.
        /// </summary>
        private double _kelvin = 3000;
        /// <summary>
        /// A value set by the slider but not yet sent. While set, processor reports of that value
        /// are ignored, so the slider does not jump back mid-drag.
        /// </summary>
        private double? _pendingLevel;
        private double? _pendingKelvin;
        /// <summary>Guards the pending values, set on the command thread and sent from the timers.</summary>
        private readonly object _pendingLock = new object();

        private bool _isOn;
        private bool _isDimmable;
        private bool _isRelay;
        private bool _isCct;
        private bool _circadian;
        private string _circadianLabel = string.Empty;
        private string _tileIcon = "icLightsOffRegular";

        public LutronLightEntity(string controllerId, LutronZone zone, LutronPlatformDriver platform, DriverImplementationResources resources, string dataDir)
            : base(controllerId, "light", platform, resources, dataDir)
        {
            _zone = zone;

            _levelTimer = new Timer(_ => FlushLevel(), null, Timeout.Infinite, Timeout.Infinite);
            _kelvinTimer = new Timer(_ => FlushKelvin(), null, Timeout.Infinite, Timeout.Infinite);

            // Dynamic properties read the fields directly; PublishLevel and PublishKelvin notify
            // when the fields change.
            AddProperty(
                this,
                "level",
                DynamicDefinitions.Number("Level", 0, 100, 1, "%", e => ((LutronLightEntity)e)._level));

            AddProperty(
                this,
                "colorTemperature",
                DynamicDefinitions.Number("Color Temperature", MinKelvin, MaxKelvin, 100, "K", e => ((LutronLightEntity)e)._kelvin));

            // The load type is applied before the cached state, so UpdateTile and the circadian
            // check see the right flags. A null state is ignored.
            ApplyZone(zone);
            ApplyState(Controller.LastZoneState(zone.Id));
        }

        public string ZoneId
        {
            get { return _zone.Id; }
        }

        [EntityProperty(Id = "isOn", FriendlyName = "On", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn
        {
            get { return _isOn; }
            private set { Set("isOn", value, ref _isOn); }
        }

        [EntityProperty(Id = "isDimmable", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsDimmable
        {
            get { return _isDimmable; }
            private set { Set("isDimmable", value, ref _isDimmable); }
        }

        [EntityProperty(Id = "isRelay", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsRelay
        {
            get { return _isRelay; }
            private set { Set("isRelay", value, ref _isRelay); }
        }

        [EntityProperty(Id = "isCct", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsCct
        {
            get { return _isCct; }
            private set { Set("isCct", value, ref _isCct); }
        }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon
        {
            get { return _tileIcon; }
            private set { Set("tileIcon", value, ref _tileIcon); }
        }

        [EntityProperty(Id = "circadian", FriendlyName = "Circadian", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool Circadian
        {
            get { return _circadian; }
            private set { Set("circadian", value, ref _circadian); }
        }

        [EntityProperty(Id = "circadianLabel", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string CircadianLabel
        {
            get { return _circadianLabel; }
            private set { Set("circadianLabel", value, ref _circadianLabel); }
        }

        public double Level
        {
            get { return _level; }
        }

        public double Kelvin
        {
            get { return _kelvin; }
        }

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set On")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            // When blocked, the command is refused and the current values are re-sent, so the UI
            // control returns to the real state.
            if (Blocked())
            {
                Resync();
                return;
            }

            if (value)
            {
                TurnOn();
            }
            else
            {
                TurnOff();
            }
        }

        [EntityCommand(Id = "setLevel", FriendlyName = "Set Level")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevel([EntityParameter(Id = "value", Type = DriverEntityValueType.Double)] double value)
        {
            if (Blocked())
            {
                Resync();
                return;
            }

            // Clamped; for example, 130 gives 100 and -5 gives 0.
            value = Math.Max(0, Math.Min(100, value));
            lock (_pendingLock) _pendingLevel = value;
            // The UI is updated at once; the processor gets the value only from FlushLevel.
            PublishLevel(value);
            // Each call restarts the 250 ms wait, so only the last value of a burst is sent, 250
            // ms after the last move.
            _levelTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setColorTemperature", FriendlyName = "Set Color Temperature")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetColorTemperature([EntityParameter(Id = "value", Type = DriverEntityValueType.Double)] double value)
        {
            // Non-CCT zones silently ignore colour commands, including the preset temperature
            // commands below.
            if (_isCct == false)
            {
                return;
            }

            if (Blocked())
            {
                Resync();
                return;
            }

            // Choosing a temperature is a manual request; circadian follows the clock and would
            // fight it, so it gives way.
            if (_circadian)
            {
                EnableCircadian(false, true);
            }

            // Clamped; for example, 12000 gives 10000. The value is rounded to a whole kelvin only
            // when flushed.
            value = Math.Max(MinKelvin, Math.Min(MaxKelvin, value));
            lock (_pendingLock) _pendingKelvin = value;
            PublishKelvin(value);
            _kelvinTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "setCircadian", FriendlyName = "Set Circadian")]
        public void SetCircadian([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (_isCct == false)
            {
                return;
            }

            if (Blocked())
            {
                // Re-sends the unchanged flag, so the UI toggle reverts.
                Notify("circadian", _circadian);
                return;
            }

            // persist true saves the choice through Platform.SaveCircadian.
            EnableCircadian(value, true);
        }

        [EntityCommand(Id = "circadianOn", FriendlyName = "Circadian On")]
        [EntityCommandMetadata(Programmable = true)]
        public void CircadianOn()
        {
            SetCircadian(true);
        }

        [EntityCommand(Id = "circadianOff", FriendlyName = "Circadian Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void CircadianOff()
        {
            SetCircadian(false);
        }

        [EntityCommand(Id = "colorTemperature2700", FriendlyName = "Color Temperature 2700 K")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorTemperature2700()
        {
            // The presets go through SetColorTemperature, so they also switch circadian off.
            SetColorTemperature(2700);
        }

        [EntityCommand(Id = "colorTemperature3000", FriendlyName = "Color Temperature 3000 K")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorTemperature3000()
        {
            SetColorTemperature(3000);
        }

        [EntityCommand(Id = "colorTemperature3500", FriendlyName = "Color Temperature 3500 K")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorTemperature3500()
        {
            SetColorTemperature(3500);
        }

        [EntityCommand(Id = "colorTemperature4000", FriendlyName = "Color Temperature 4000 K")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorTemperature4000()
        {
            SetColorTemperature(4000);
        }

        [EntityCommand(Id = "colorTemperature5000", FriendlyName = "Color Temperature 5000 K")]
        [EntityCommandMetadata(Programmable = true)]
        public void ColorTemperature5000()
        {
            SetColorTemperature(5000);
        }

        [EntityCommand(Id = "turnOn", FriendlyName = "On")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOn()
        {
            // Relays always go to 100, while dimmers restore _lastOnLevel; for example, turning
            // off at 40 % and back on gives 40 %.
            SendLevel(_isRelay ? 100 : _lastOnLevel);
        }

        [EntityCommand(Id = "turnOff", FriendlyName = "Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void TurnOff()
        {
            SendLevel(0);
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            // Uses the published state, which already reflects levels sent but not yet reported
            // back.
            if (_isOn)
            {
                TurnOff();
            }
            else
            {
                TurnOn();
            }
        }

        [EntityCommand(Id = "setLevelWithFade", FriendlyName = "Set Level With Fade")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetLevelWithFade(
            [EntityParameter(Id = "level", Type = DriverEntityValueType.Double)] double level,
            [EntityParameter(Id = "fadeSeconds", Type = DriverEntityValueType.Double)] double fadeSeconds)
        {
            if (Blocked())
            {
                // A blocked fade is dropped without re-sending the current values.
                return;
            }

            level = Math.Max(0, Math.Min(100, level));
            PublishLevel(level);
            // Sent at once with the caller's fade, with negative fades treated as 0; it bypasses
            // the debounce timer.
            Controller.SetLightLevel(_zone.Id, level, Math.Max(0, fadeSeconds));
        }

        [EntityCommand(Id = "raise", FriendlyName = "Raise (ramp)")]
        [EntityCommandMetadata(Programmable = true)]
        public void Raise()
        {
            // Relay zones ignore raise, lower and stop ramp.
            if (_isRelay == false)
            {
                Controller.Raise(_zone.Id);
            }
        }

        [EntityCommand(Id = "lower", FriendlyName = "Lower (ramp)")]
        [EntityCommandMetadata(Programmable = true)]
        public void Lower()
        {
            if (_isRelay == false)
            {
                Controller.Lower(_zone.Id);
            }
        }

        [EntityCommand(Id = "stopRamp", FriendlyName = "Stop Ramp")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopRamp()
        {
            if (_isRelay == false)
            {
                Controller.StopZone(_zone.Id);
            }
        }

        public void ApplyZone(LutronZone zone)
        {
            _zone = zone;
            DeviceLabel = zone.Label;

            // Dimmable simply means not relay, so a CCT zone is both dimmable and CCT.
            IsRelay = zone.LightType == LightType.Relay;
            IsDimmable = IsRelay == false;
            IsCct = zone.LightType == LightType.Cct;
            UpdateTile();
        }

        public void ApplyState(ZoneState state)
        {
            if (state == null)
            {
                return;
            }

            // Captured before PublishLevel may change _isOn, to detect the off-to-on edge below.
            var wasOn = _isOn;

            // A pending slider value wins over the report. PublishLevel also sets IsOn, which the
            // check below relies on.
            if (state.Level.HasValue && _pendingLevel.HasValue == false)
            {
                PublishLevel(state.Level.Value);
            }

            if (state.Kelvin.HasValue && _pendingKelvin.HasValue == false)
            {
                PublishKelvin(state.Kelvin.Value);
            }

            // When the light comes on, circadian sets its colour temperature right away, against
            // the kelvin just reported.
            if (wasOn == false && _isOn && _circadian)
            {
                ApplyCircadian(true);
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            ApplyZone(_zone);
            // Re-applies the zone flags and the controller's cached state.
            ApplyState(Controller.LastZoneState(_zone.Id));
            UpdateTile();
        }

        internal void EnableCircadian(bool on, bool persist)
        {
            // Circadian can be on only for CCT zones; a request on any other zone is stored and
            // persisted as off.
            on = on && _isCct;
            Circadian = on;

            if (persist)
            {
                Platform.SaveCircadian(_zone.Id, on);
            }

            if (on)
            {
                ApplyCircadian(true);
            }
            else
            {
                // Turning circadian off clears the label but leaves the colour temperature where
                // it is.
                CircadianLabel = string.Empty;
            }
        }

        internal void ApplyCircadian(bool immediate)
        {
            if (_circadian == false || _isCct == false)
            {
                return;
            }

            // Target temperature taken from the platform clock through Core.Circadian.
            var kelvin = EvvoNia.Lutron.Core.Circadian.Kelvin(Platform.Now);
            // The label is updated even while the light is off, so it always shows the current
            // target.
            CircadianLabel = Strings.CircadianNow(kelvin);

            // Nothing is sent while the light is off, while a manual value is pending, or when the
            // target is within 50 K of the current value. For example, at 3000 K a target of 3030
            // is skipped and a target of 3100 is sent.
            if (_isOn == false || _pendingKelvin.HasValue || Math.Abs(kelvin - _kelvin) < 50)
            {
                return;
            }

            PublishKelvin(kelvin);
            // immediate uses the 1 s UI fade; otherwise the 10 s fade is used.
            Controller.SetColorTemperature(_zone.Id, kelvin, immediate ? UiFadeSeconds : CircadianFadeSeconds);
        }

        private void Resync()
        {
            // Re-sends the current values unchanged, so a UI that already moved its control is
            // reset to the real state.
            Notify("level", _level);
            Notify("isOn", _isOn);
            Notify("colorTemperature", _kelvin);
        }

        private void PublishLevel(double level)
        {
            // Notifies only on change, but IsOn and the tile are updated on every call.
            if (_level.Equals(level) == false)
            {
                _level = level;
                Notify("level", level);
            }

            // Zero is not remembered, so TurnOn after TurnOff restores the previous level.
            if (level > 0)
            {
                _lastOnLevel = level;
            }

            IsOn = level > 0;
            UpdateTile();
        }

        private void PublishKelvin(double kelvin)
        {
            // Unchanged values return early, skipping the notify and the tile update.
            if (_kelvin.Equals(kelvin))
            {
                return;
            }

            _kelvin = kelvin;
            Notify("colorTemperature", kelvin);
            UpdateTile();
        }

        private void UpdateTile()
        {
            TileIcon = _isOn ? "icLightsOnRegular" : "icLightsOffRegular";

            if (_isOn == false)
            {
                TileStatus = Strings.Off;
            }
            else if (_isRelay)
            {
                TileStatus = Strings.On;
            }
            else if (_isCct)
            {
                // For example, 75 % at 2750.6 K shows Percent(75) and Kelvin(2750), because the
                // cast truncates.
                TileStatus = Strings.Percent(_level) + " • " + Strings.Kelvin((int)_kelvin);
            }
            else
            {
                TileStatus = Strings.Percent(_level);
            }
        }

        private void SendLevel(double level)
        {
            // Discards any pending slider value and stops its timer, so a stale debounced level is
            // not sent after this on or off. This happens before the Blocked check, so a refused
            // command still drops it.
            _pendingLevel = null;
            _levelTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (Blocked())
            {
                Resync();
                return;
            }

            PublishLevel(level);
            Controller.SetLightLevel(_zone.Id, level, UiFadeSeconds);
        }

        private void FlushLevel()
        {
            // Timer callback, run on a thread-pool thread.
            double value;
            // Read and cleared in one step, so a newer slider value is not cleared unsent.
            lock (_pendingLock)
            {
                if (_pendingLevel.HasValue == false)
                {
                    return;
                }

                value = _pendingLevel.Value;
                _pendingLevel = null;
            }
            // Sent outside the lock; SetLevel already published the UI value.
            Controller.SetLightLevel(_zone.Id, value, UiFadeSeconds);
        }

        private void FlushKelvin()
        {
            double value;
            // Same read-and-clear step as FlushLevel.
            lock (_pendingLock)
            {
                if (_pendingKelvin.HasValue == false)
                {
                    return;
                }

                value = _pendingKelvin.Value;
                _pendingKelvin = null;
            }
            // Rounded to a whole kelvin; for example, 2749.6 gives 2750.
            Controller.SetColorTemperature(_zone.Id, (int)Math.Round(value), UiFadeSeconds);
        }

        public override void Dispose()
        {
            // Both timers are stopped before the base entity is disposed.
            _levelTimer.Dispose();
            _kelvinTimer.Dispose();
            base.Dispose();
        }
    }
}
