/*
 * Exposes one shade zone as a driver entity that works in one of two modes, chosen from the zone's
 * IsPositional flag. A positional shade has a 0..100 position that is shown at once and sent to
 * the controller after a debounce. A non-positional shade only opens and closes, shows motion
 * states and offers up to three keypad-button links. The constructor and Refresh apply the zone
 * and then the controller's cached level and motion. Commands go out through Controller, and the
 * link selectors are rebuilt from the project's keypads whenever their option list changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

using EvvoNia.Lutron.Core;

using EntityProperty = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyAttribute;
using EntityPropertyMetadata = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityPropertyMetadataAttribute;
using EntityCommand = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandAttribute;
using EntityCommandMetadata = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityCommandMetadataAttribute;
using EntityParameter = Crestron.DeviceDrivers.SDK.EntityModel.Attributes.EntityParameterAttribute;

namespace EvvoNia.Lutron.CrestronDriver
{
    /// <summary>ext_zmn_shade: cortina/toldo Roller Shade ou sistema 4SHAD.</summary>
    internal sealed class LutronShadeEntity : LutronChildEntity
    {
        /// <summary>
        /// The three link arrays, the generated link1..link3 properties and the SetLinkN commands
        /// all depend on this count.
        /// </summary>
        public const int LinkSlots = 3;
        /// <summary>
        /// Each SetPosition call restarts the wait. A slider that sends a value every 100 ms is
        /// therefore only flushed once 400 ms pass with no new value.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// These are the choices offered in every link function selector, in this order.
        /// </summary>
        private static readonly LinkFunction[] Functions =
        {
            LinkFunction.Toggle, LinkFunction.Open, LinkFunction.Close, LinkFunction.Stop,
            LinkFunction.OpenWhileHeld, LinkFunction.CloseWhileHeld
        };

        /// <summary>
        /// A one-shot timer that starts disarmed; only SetPosition arms it and CancelPending
        /// disarms it.
        /// </summary>
        private readonly Timer _positionTimer;
        private readonly string[] _linkButtons = new string[LinkSlots];
        private readonly string[] _linkFunctions = new string[LinkSlots];
        private LutronZone _zone;
        private double _position;
        /// <summary>
        /// Holds a value from the time SetPosition is called until FlushPosition sends it or
        /// CancelPending drops it. While it is set, ApplyState ignores incoming levels.
        /// </summary>
        private double? _pendingPosition;
        private readonly object _pendingLock = new object();
        private bool _isOpen;
        private bool _isPositional;
        private bool _hasLinks;
        private string _motionLabel = string.Empty;
        private string _tileIcon = "icShadesSemiOpen";
        private ShadeMotion _motion;
        /// <summary>
        /// Signature of the last link option lists built. Empty means the lists were never built,
        /// so the first build raises no definition-changed event.
        /// </summary>
        private string _definitionsKey = string.Empty;

        public LutronShadeEntity(string controllerId, LutronZone zone, LutronPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, "shade", platform, resources, dataDir)
        {
            _zone = zone;
            _positionTimer = new Timer(_ => FlushPosition(), null, Timeout.Infinite, Timeout.Infinite);

            // The position property is registered in code and reads _position through the getter
            // lambda.
            AddProperty(this, "position", DynamicDefinitions.Number("Position", 0, 100, 1, "%", e => ((LutronShadeEntity)e)._position));
            // ApplyZone must come first because it sets _isPositional, which ApplyState and
            // ApplyMotion check. Run in the other order, a positional shade would take motion data
            // and skip its level.
            ApplyZone(zone);
            ApplyState(Controller.LastZoneState(zone.Id));
            ApplyMotion(Controller.Motion(zone.Id));
        }

        public string ZoneId { get { return _zone.Id; } }

        [EntityProperty(Id = "isOpen", FriendlyName = "Open", Type = DriverEntityValueType.BooleanType)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOpen { get { return _isOpen; } private set { Set("isOpen", value, ref _isOpen); } }

        [EntityProperty(Id = "isPositional", Type = DriverEntityValueType.BooleanType)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsPositional { get { return _isPositional; } private set { Set("isPositional", value, ref _isPositional); } }

        [EntityProperty(Id = "hasLinks", Type = DriverEntityValueType.BooleanType)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasLinks { get { return _hasLinks; } private set { Set("hasLinks", value, ref _hasLinks); } }

        [EntityProperty(Id = "motionLabel", FriendlyName = "Movement", Type = DriverEntityValueType.StringType)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string MotionLabel { get { return _motionLabel; } private set { Set("motionLabel", value, ref _motionLabel); } }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.StringType)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get { return _tileIcon; } private set { Set("tileIcon", value, ref _tileIcon); } }

        public double Position { get { return _position; } }

        [EntityCommand(Id = "setIsOpen", FriendlyName = "Set Open")]
        public void SetIsOpen([EntityParameter(Id = "value", Type = DriverEntityValueType.BooleanType)] bool value)
        {
            if (Blocked())
            {
                // Notifies the unchanged position and open state, so a client that moved its
                // control sees the real values again.
                Resync();
                return;
            }
            if (value) Open(); else Close();
        }

        [EntityCommand(Id = "setPosition", FriendlyName = "Set Position")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetPosition([EntityParameter(Id = "value", Type = DriverEntityValueType.NumberType)] double value)
        {
            if (Blocked())
            {
                Resync();
                return;
            }
            value = Math.Max(0, Math.Min(100, value)); // clamp 0..100

            // Shade no-positional (4SHAD ou Roller Shade sem posição): o sistema só entende
            // subir/descer, então o nível vira comando de abrir (>= 50) ou fechar.
            if (!_isPositional)
            {
                // For example, 50 opens and 49.9 closes.
                if (value >= 50) Open(); else Close();
                return;
            }
            // The pending value is stored before the timer is armed so the flush always finds it.
            // The position is published immediately as the expected result, and Change restarts
            // the debounce on every call.
            lock (_pendingLock) _pendingPosition = value;
            PublishPosition(value);
            _positionTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        // Os botões de link são as ligações OUT do master: botões físicos de KEYPADS que
        // disparam mover/parar a cortina.
        [EntityCommand(Id = "setLink1Button", FriendlyName = "Link 1 Button")]
        public void SetLink1Button([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(0, value, null); }
        [EntityCommand(Id = "setLink2Button", FriendlyName = "Link 2 Button")]
        public void SetLink2Button([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(1, value, null); }
        [EntityCommand(Id = "setLink3Button", FriendlyName = "Link 3 Button")]
        public void SetLink3Button([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(2, value, null); }
        /// <summary>
        /// Each command sets one half of a slot. The null argument keeps the other half as it is.
        /// </summary>
        [EntityCommand(Id = "setLink1Function", FriendlyName = "Link 1 Function")]
        public void SetLink1Function([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(0, null, value); }
        [EntityCommand(Id = "setLink2Function", FriendlyName = "Link 2 Function")]
        public void SetLink2Function([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(1, null, value); }
        [EntityCommand(Id = "setLink3Function", FriendlyName = "Link 3 Function")]
        public void SetLink3Function([EntityParameter(Id = "value", Type = DriverEntityValueType.StringType)] string value) { SetLink(2, null, value); }

        [EntityCommand(Id = "open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open()
        {
            // Runs before the Blocked check, so even a blocked Open drops a position still waiting
            // for the debounce. Otherwise that position could be sent after the open and override
            // it.
            CancelPending();
            // Unlike SetIsOpen, a blocked Open returns without resending the current state.
            if (Blocked()) return;
            // Mostra o resultado esperado de imediato, antes da confirmação do sistema.
            if (_isPositional) PublishPosition(100);
            Controller.OpenShade(_zone.Id);
        }

        [EntityCommand(Id = "close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close()
        {
            CancelPending();
            if (Blocked()) return;
            if (_isPositional) PublishPosition(0);
            Controller.CloseShade(_zone.Id);
        }

        [EntityCommand(Id = "stop", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopShade()
        {
            // Stop is sent without the Blocked check that Open and Close make.
            CancelPending();
            Controller.StopShade(_zone.Id);
        }

        public void ApplyZone(LutronZone zone)
        {
            _zone = zone;
            DeviceLabel = zone.Label;
            IsPositional = zone.IsPositional;
            // Links are offered only for non-positional shades.
            HasLinks = !zone.IsPositional;
            // The selector options are built before LoadLinks publishes values for them.
            // UpdateTile runs last so it uses the new mode.
            UpdateLinkDefinitions();
            LoadLinks();
            UpdateTile();
        }

        public void ApplyState(ZoneState state)
        {
            // For example, if the user drags to 30 and the shade reports 80 while still moving,
            // the 80 is ignored until the flush clears the pending value. Reports after the flush
            // apply again.
            if (state == null) return;
            // Só aplica o level da zona a shades posicionais, e ignora enquanto houver uma
            // posição pendente do usuário para o slider não voltar durante o arraste.
            if (state.Level.HasValue && _pendingPosition == null && _isPositional)
                PublishPosition(state.Level.Value);
        }

        public void ApplyMotion(ShadeMotion motion)
        {
            // A positional shade takes its state from its level, so motion is ignored for it.
            // Motion values other than the four tested leave IsOpen as it was.
            if (_isPositional) return;
            _motion = motion;
            MotionLabel = Strings.Motion(motion);
            if (motion == ShadeMotion.Opened || motion == ShadeMotion.Opening) IsOpen = true;
            else if (motion == ShadeMotion.Closed || motion == ShadeMotion.Closing) IsOpen = false;
            UpdateTile();
        }

        public override void Refresh()
        {
            base.Refresh();
            // Clearing the key forces the link selectors to be rebuilt. Because the key is then
            // empty, the rebuild raises no definition-changed event.
            _definitionsKey = string.Empty;
            ApplyZone(_zone);
            ApplyState(Controller.LastZoneState(_zone.Id));
            ApplyMotion(Controller.Motion(_zone.Id));
        }

        private void Resync()
        {
            // Notifies even when nothing changed, unlike PublishPosition.
            Notify("position", _position);
            Notify("isOpen", _isOpen);
        }

        private void PublishPosition(double position)
        {
            // Position is notified only when it changes. The open state, label and tile are
            // recomputed on every call, and any value above 0, even 1, counts as open.
            if (!_position.Equals(position))
            {
                _position = position;
                Notify("position", position);
            }
            IsOpen = position > 0;
            // For example, 0 shows Closed, 100 shows Opened and 37 shows Strings.Percent(37).
            MotionLabel = position <= 0 ? Strings.Closed : position >= 100 ? Strings.Opened : Strings.Percent(position);
            UpdateTile();
        }

        private void UpdateTile()
        {
            // A positional shade's status comes from its position; a non-positional shade shows
            // its motion label. The icon is semi-open for any intermediate position and for any
            // motion other than the four open and closed states.
            TileStatus = _isPositional
                ? _position <= 0 ? Strings.Closed : _position >= 100 ? Strings.Opened : Strings.Percent(_position)
                : _motionLabel;
            if (_isPositional)
                TileIcon = _position <= 0 ? "icShadesClosed" : _position >= 100 ? "icShadesOpen" : "icShadesSemiOpen";
            else
                TileIcon = _motion == ShadeMotion.Opened || _motion == ShadeMotion.Opening ? "icShadesOpen"
                    : _motion == ShadeMotion.Closed || _motion == ShadeMotion.Closing ? "icShadesClosed"
                    : "icShadesSemiOpen";
        }

        private void CancelPending()
        {
            _pendingPosition = null;
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void FlushPosition()
        {
            // Runs on a timer thread; reading and clearing under the lock SetPosition sets it
            // under means a value is sent at most once per arming, and a newer one is not lost.
            double? value;
            lock (_pendingLock)
            {
                value = _pendingPosition;
                if (value == null) return;
                _pendingPosition = null;
            }
            // The value is sent outside the lock, so a slow controller call does not hold up
            // SetPosition.
            Controller.SetShadePosition(_zone.Id, value.Value);
        }

        // --- links: ligações OUT do master (mover/parar disparado por botões de keypad) ---

        private void UpdateLinkDefinitions()
        {
            LutronProject project = Controller.Project;

            // The "no link" entry has an empty key and stays first, because only the added keypad
            // buttons are sorted. Each button is labelled "keypad / button".
            var buttonOptions = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(string.Empty, Strings.NoLink) };
            buttonOptions.AddRange(project.Keypads
                .SelectMany(k => k.Buttons.Select(b => new KeyValuePair<string, string>(b.Id, k.Label + " / " + b.Name)))
                .OrderBy(kv => kv.Value, StringComparer.CurrentCulture));

            var functionOptions = Functions.Select(f => new KeyValuePair<string, string>(f.ToString(), Strings.Function(f))).ToList();

            // The key joins every button option's key and label, then the function labels. If the
            // keypads, buttons or texts are unchanged, it matches the last key and re-registration
            // is skipped.
            string key = string.Join("|", buttonOptions.Select(b => b.Key + "=" + b.Value)) + "#"
                + string.Join("|", functionOptions.Select(f => f.Value));
            if (key == _definitionsKey) return;

            using (DefinitionLock.Enter())
            {
                for (int slot = 0; slot < LinkSlots; slot++)
                {
                    // Copies the loop index so that each getter lambda captures its own slot. If
                    // the lambdas captured the shared for-loop variable, they would all see 3 and
                    // index past the arrays.
                    int s = slot;
                    string n = (slot + 1).ToString(CultureInfo.InvariantCulture);
                    AddProperty(this, "link" + n + "Button", DynamicDefinitions.Selector("Link " + n + " Button", buttonOptions, e => ((LutronShadeEntity)e)._linkButtons[s]));
                    AddProperty(this, "link" + n + "Function", DynamicDefinitions.Selector("Link " + n + " Function", functionOptions, e => ((LutronShadeEntity)e)._linkFunctions[s]));
                }
            }
            // The event is raised only when a list was built before and the entity has started.
            bool notify = _definitionsKey.Length > 0;
            _definitionsKey = key;
            if (notify && Started) RaiseDefinitionChangedEvent();
        }

        private void LoadLinks()
        {
            // The first three links for this zone, in project order, fill the slots, and any
            // further link for the zone is not shown. Slots with no link are reset to an empty
            // button and Toggle.
            List<ButtonLink> links = Controller.Project.Links.Where(l => l.ZoneId == _zone.Id).ToList();
            for (int i = 0; i < LinkSlots; i++)
            {
                string button = i < links.Count ? links[i].ButtonId : string.Empty;
                string function = i < links.Count ? links[i].Function.ToString() : LinkFunction.Toggle.ToString();
                PublishLink(i, button, function);
            }
        }

        // Grava TODOS os slots preenchidos de uma vez.
        private void SetLink(int slot, string button, string function)
        {
            LinkFunction f;
            // Function text that does not parse is ignored completely, before anything is
            // published. Button text is not checked.
            if (function != null && !Enum.TryParse(function, out f)) return;
            PublishLink(slot, button ?? _linkButtons[slot], function ?? _linkFunctions[slot]);

            // Only slots that have a button and a parsable function are sent, and the whole list
            // is sent each time. If slot 2 is emptied, only slots 1 and 3 are sent, and the next
            // LoadLinks moves them into slots 1 and 2.
            var links = new List<ButtonLink>();
            for (int i = 0; i < LinkSlots; i++)
            {
                LinkFunction parsed;
                if (!string.IsNullOrEmpty(_linkButtons[i]) && Enum.TryParse(_linkFunctions[i], out parsed))
                    links.Add(new ButtonLink { ButtonId = _linkButtons[i], ZoneId = _zone.Id, Function = parsed });
            }
            Controller.SetShadeLinks(_zone.Id, links);
        }

        private void PublishLink(int slot, string button, string function)
        {
            string n = (slot + 1).ToString(CultureInfo.InvariantCulture);
            // A null button is stored as empty and a null function as Toggle. Each half is
            // notified only when it differs from the stored value.
            if (_linkButtons[slot] != button) { _linkButtons[slot] = button ?? string.Empty; Notify("link" + n + "Button", _linkButtons[slot]); }
            if (_linkFunctions[slot] != function) { _linkFunctions[slot] = function ?? LinkFunction.Toggle.ToString(); Notify("link" + n + "Function", _linkFunctions[slot]); }
        }

        /// <summary>
        /// Rebuilds the selectors before the values, in the same order as ApplyZone.
        /// </summary>
        public void ReloadLinks() { UpdateLinkDefinitions(); LoadLinks(); }

        public override void Dispose()
        {
            // The timer is disposed before the base class so that no new debounced send is
            // scheduled.
            _positionTimer.Dispose();
            base.Dispose();
        }
    }
}
