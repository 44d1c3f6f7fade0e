/*
 * Presents a keypad's buttons in 24 fixed slots. Each slot has label, visibility and status
 * properties registered once. A press command and Press, Release, Hold and Click events are built
 * only for slots that hold a button, and are rebuilt when the button ids or names change.
 * ApplyKeypad fills the slot arrays and notifies changes, then UpdateDefinitions rebuilds the
 * commands and events under DefinitionLock. ApplyButtonEvent maps processor button events onto
 * slots: a one-shot timer per slot raises Hold after a second held down, and a release before that
 * also raises Click. _holdLock guards the timers and held flags, which are touched both from the
 * event path and from timer threads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Lutron.Core;

namespace EvvoNia.Lutron.CrestronDriver
{
    /// <summary>
    /// A keypad. Each button is a command plus press / release / hold / click events, and the
    /// button's name, visibility and last status as properties.
    /// </summary>
    internal sealed class LutronKeypadEntity : LutronChildEntity
    {
        /// <summary>
        /// Properties exist for all 24 slots from the constructor on, while commands and events
        /// exist only for slots that hold a button; buttons past the 24th are ignored everywhere.
        /// </summary>
        public const int MaxButtons = 24;
        /// <summary>
        /// How long a press must stay down, with no release or processor Hold, before the timer
        /// raises a Hold itself.
        /// </summary>
        public const int HoldDelayMs = 1000;

        /// <summary>
        /// Current layout, replaced by ApplyKeypad; its button order fixes each button's slot, with
        /// index 0 being slot 1.
        /// </summary>
        private LutronKeypad _keypad;
        /// <summary>
        /// These three arrays back the per-slot properties, indexed from 0 for slot 1.
        /// </summary>
        private readonly string[] _labels = new string[MaxButtons];
        private readonly bool[] _visible = new bool[MaxButtons];
        private readonly string[] _status = new string[MaxButtons];
        /// <summary>
        /// Keyed by event id such as "button3Hold"; rebuilt with the command set whenever the
        /// button layout changes, under DefinitionLock, which lookups take too.
        /// </summary>
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of the per-slot press commands, kept so UpdateDefinitions can remove every one of
        /// them before a rebuild.
        /// </summary>
        private readonly HashSet<string> _commands = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One one-shot timer per slot, non-null only between a press and its release, a processor
        /// Hold, or the timer firing; guarded by _holdLock.
        /// </summary>
        private readonly Timer[] _holdTimers = new Timer[MaxButtons];
        /// <summary>
        /// True once a Hold was raised for the current press, so a second Hold is dropped and the
        /// following release is not counted as a click.
        /// </summary>
        private readonly bool[] _held = new bool[MaxButtons];
        private readonly object _holdLock = new object();
        /// <summary>
        /// Signature of the layout the commands and events were built from; empty means none built
        /// yet, so the next build raises no definition change.
        /// </summary>
        private string _definitionsKey = string.Empty;

        public LutronKeypadEntity(string controllerId, LutronKeypad keypad, LutronPlatformDriver platform, DriverImplementationResources resources, string dataDir)
            : base(controllerId, "keypad", platform, resources, dataDir)
        {
            for (var i = 0; i < MaxButtons; i++)
            {
                // Copy for the lambdas: a for-loop variable is one variable shared by all
                // iterations, so capturing i would make every getter read index 24 after the loop.
                var slot = i;
                var n = Slot(i);
                // Starts empty rather than null, so ApplyKeypad's comparison skips notifying slots
                // that stay empty.
                _labels[i] = string.Empty;
                _status[i] = string.Empty;

                // Getters read the arrays by slot, so ApplyKeypad only has to update the array and
                // notify.
                AddProperty(
                    this,
                    "btn" + n + "Label",
                    DynamicDefinitions.Text(e => ((LutronKeypadEntity)e)._labels[slot]));

                AddProperty(
                    this,
                    "btn" + n + "Visible",
                    DynamicDefinitions.Flag(e => ((LutronKeypadEntity)e)._visible[slot]));

                AddProperty(
                    this,
                    "btn" + n + "Status",
                    DynamicDefinitions.Text(e => ((LutronKeypadEntity)e)._status[slot]));
            }

            ApplyKeypad(keypad);
        }

        public string DeviceId
        {
            get { return _keypad.DeviceId; }
        }

        public LutronKeypad Keypad
        {
            get { return _keypad; }
        }

        internal string ButtonLabel(int slot)
        {
            return _labels[slot];
        }

        internal string ButtonStatus(int slot)
        {
            return _status[slot];
        }

        internal bool ButtonVisible(int slot)
        {
            return _visible[slot];
        }

        internal void PressSlot(int slot)
        {
            // slot is 1-based, as captured in UpdateDefinitions; out-of-range values do nothing.
            if (slot < 1 || slot > _keypad.Buttons.Count || slot > MaxButtons)
            {
                return;
            }

            Controller.PressButton(_keypad.Buttons[slot - 1].Id);
        }

        public void ApplyKeypad(LutronKeypad keypad)
        {
            _keypad = keypad;
            DeviceLabel = keypad.Label;
            // For example, 6 buttons gives "6 buttons", or "6 botões" when Strings.IsPortuguese.
            TileStatus = keypad.Buttons.Count.ToString(CultureInfo.InvariantCulture) + (Strings.IsPortuguese ? " botões" : " buttons");

            for (var i = 0; i < MaxButtons; i++)
            {
                // Slots past the last button get an empty label and are hidden.
                var button = i < keypad.Buttons.Count ? keypad.Buttons[i] : null;
                var n = Slot(i);

                var label = button == null ? string.Empty : ButtonName(button);
                // Notifies only on change, so repeated layout updates for unchanged slots stay
                // quiet.
                if (_labels[i] != label)
                {
                    _labels[i] = label;
                    Notify("btn" + n + "Label", label);
                }

                var visible = button != null;
                if (_visible[i] != visible)
                {
                    _visible[i] = visible;
                    Notify("btn" + n + "Visible", visible);
                }
            }

            // Commands and events are rebuilt only if the ids or names in the first 24 buttons
            // changed.
            UpdateDefinitions();
        }

        public void ApplyButtonEvent(string buttonId, string eventType)
        {
            // Events for a button not in the current layout, or beyond slot 24, are dropped.
            var index = _keypad.Buttons.FindIndex(b => b.Id == buttonId);
            if (index < 0 || index >= MaxButtons)
            {
                return;
            }

            // LongHold folds into Hold. Any other type gives null, which still updates the status
            // text but raises no event.
            var suffix = EventSuffix(eventType);
            var click = false;

            lock (_holdLock)
            {
                if (suffix == "Press")
                {
                    // A plain press carries no hold state, so press/release/hold are derived
                    // from the press/release edges and a timer.
                    _held[index] = false;
                    StartHoldTimer(index);
                }
                else if (suffix == "Release")
                {
                    // A release while the hold timer still runs counts as a click. Press at 0 ms
                    // and release at 400 ms raises Press, Release and Click. Release at 1500 ms
                    // comes after the timer's Hold at 1000 ms and raises only Release.
                    click = _holdTimers[index] != null && !_held[index];
                    StopHoldTimer(index);
                }
                else if (suffix == "Hold")
                {
                    // A Hold from the processor replaces the timer. If the timer already raised
                    // one for this press, the duplicate is dropped with no status change.
                    StopHoldTimer(index);
                    if (_held[index])
                    {
                        return;
                    }

                    _held[index] = true;
                }
            }

            // Events are raised after leaving _holdLock, and the Click comes after the Release it
            // is derived from.
            Raise(index, eventType, suffix);
            if (click)
            {
                RaiseEvent(index, "Click");
            }
        }

        private void Raise(int index, string eventType, string suffix)
        {
            var n = Slot(index);
            // Status text uses the raw eventType rather than the suffix, so it is set even for
            // types that raise no event.
            var status = Strings.ButtonEvent(eventType);
            _status[index] = status;
            Notify("btn" + n + "Status", status);

            if (suffix != null)
            {
                RaiseEvent(index, suffix);
            }
        }

        private void RaiseEvent(int index, string suffix)
        {
            ManuallyRaisedEventInstance evt;
            using (DefinitionLock.Enter())
            {
                // The lookup is under DefinitionLock because UpdateDefinitions may be replacing
                // _events. A missing id is skipped silently, and the event is raised after the
                // lock is released.
                if (!_events.TryGetValue("button" + Slot(index) + suffix, out evt))
                {
                    return;
                }
            }

            try
            {
                evt.RaiseEvent(null);
            }
            catch (Exception ex)
            {
                // A failing raise is logged and swallowed, so the status update and any later
                // Click still happen.
                Platform.LogError("Evento do teclado falhou: " + ex.Message);
            }
        }

        private void StartHoldTimer(int index)
        {
            // A repeated press restarts the full HoldDelayMs window; the timer fires once, since
            // its period is Infinite. Callers hold _holdLock.
            StopHoldTimer(index);
            _holdTimers[index] = new Timer(_ => OnHoldElapsed(index), null, HoldDelayMs, Timeout.Infinite);
        }

        private void StopHoldTimer(int index)
        {
            if (_holdTimers[index] != null)
            {
                _holdTimers[index].Dispose();
                _holdTimers[index] = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The checks under the lock skip the Hold if a release or
        /// processor Hold already stopped the timer, or if one was already raised.
        /// </summary>
        private void OnHoldElapsed(int index)
        {
            lock (_holdLock)
            {
                if (_holdTimers[index] == null || _held[index])
                {
                    return;
                }

                // Cleared so the following release sees no timer and is not taken for a click.
                _holdTimers[index].Dispose();
                _holdTimers[index] = null;
                _held[index] = true;
            }

            // Raised with eventType "Hold", so the status shows the same text as a processor Hold.
            Raise(index, "Hold", "Hold");
        }

        public override void Refresh()
        {
            base.Refresh();
            // Clearing the key forces UpdateDefinitions to rebuild every command and event;
            // because the key then reads as unknown, no definition change is raised.
            _definitionsKey = string.Empty;
            ApplyKeypad(_keypad);

            // Every property is re-sent even when unchanged, since ApplyKeypad only notifies
            // changes.
            for (var i = 0; i < MaxButtons; i++)
            {
                var n = Slot(i);
                Notify("btn" + n + "Label", _labels[i]);
                Notify("btn" + n + "Visible", _visible[i]);
                Notify("btn" + n + "Status", _status[i]);
            }
        }

        private void UpdateDefinitions()
        {
            // Signature of ids and names, for example "12=Scene 1|13=Button 2". Take(MaxButtons)
            // keeps it in step with the loop below, so changes past slot 24 cause no rebuild.
            var key = string.Join("|", _keypad.Buttons.Take(MaxButtons).Select(b => b.Id + "=" + ButtonName(b)));
            if (key == _definitionsKey)
            {
                return;
            }

            using (DefinitionLock.Enter())
            {
                // All old commands and events are removed before new ones are added, all under
                // DefinitionLock, so RaiseEvent never sees a half-built map.
                foreach (var id in _commands)
                {
                    RemoveCommand(id);
                }

                _commands.Clear();

                foreach (var evt in _events.Keys)
                {
                    RemoveEvent(evt);
                }

                _events.Clear();

                for (var i = 0; i < _keypad.Buttons.Count && i < MaxButtons; i++)
                {
                    // 1-based slot captured per iteration for PressSlot, which subtracts one.
                    var slot = i + 1;
                    var n = Slot(i);
                    var name = ButtonName(_keypad.Buttons[i]);

                    var commandId = "pressButton" + n;
                    AddCommand(
                        this,
                        commandId,
                        DynamicDefinitions.Command(commandId, "Press " + name, true, () => PressSlot(slot)));
                    _commands.Add(commandId);

                    AddButtonEvent("button" + n + "Press", name + " Press");
                    AddButtonEvent("button" + n + "Release", name + " Release");
                    AddButtonEvent("button" + n + "Hold", name + " Hold");
                    AddButtonEvent("button" + n + "Click", name + " Click");
                }
            }

            // The first build, made while the previous key is empty, and builds made before
            // Started raise no definition change.
            var wasKnown = _definitionsKey.Length > 0;
            _definitionsKey = key;
            if (wasKnown && Started)
            {
                RaiseDefinitionChangedEvent();
            }
        }

        private void AddButtonEvent(string id, string friendlyName)
        {
            var evt = DynamicDefinitions.Event(id, friendlyName);
            AddEvent(this, id, evt);
            // Kept so RaiseEvent can find the instance by id.
            _events[id] = evt;
        }

        private static string EventSuffix(string eventType)
        {
            switch (eventType)
            {
                case "Press":
                    return "Press";
                case "Release":
                    return "Release";
                case "Hold":
                case "LongHold":
                    return "Hold";
                default:
                    return null;
            }
        }

        private static string ButtonName(LutronButton b)
        {
            // Blank names fall back to the button's own Number, not its slot, for example "Button
            // 3".
            return !string.IsNullOrWhiteSpace(b.Name) ? b.Name : "Button " + b.Number.ToString(CultureInfo.InvariantCulture);
        }

        private static string Slot(int index)
        {
            // Converts a 0-based index to 1-based slot text; for example, 0 gives "1".
            return (index + 1).ToString(CultureInfo.InvariantCulture);
        }
    }
}
