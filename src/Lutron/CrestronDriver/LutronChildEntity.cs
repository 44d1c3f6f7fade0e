/*
 * Common base for child entities. It loads a UI definition from a folder under the driver data
 * directory, registers the extension commands and label properties, and exposes online, ready,
 * device-label and tile-status values to the platform. Subclasses change state through the Set
 * overloads, which store a value and notify only when it differs and Suppress is false, or through
 * Notify, which pushes a value without storing it. Suppress starts true, so state set during
 * construction is kept silently until Start turns notifications on and pushes the indicators, UI
 * definition and labels.
 */
using System;
using System.IO;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.Lutron.Core;

namespace EvvoNia.Lutron.CrestronDriver;

/// <summary>Base for every child entity: presentation, indicators, plumbing.</summary>
internal abstract class LutronChildEntity : ReflectedAttributeDriverEntity
{
    private readonly UiDefinitionProperty _uiDefinition;
    private bool _isOnline;
    private bool _isReady;
    private string _deviceLabel;
    private string _tileStatus;

    protected LutronChildEntity(string controllerId, string uiFolder, LutronPlatformDriver platform,
        DriverImplementationResources resources, string driverDataDirectoryPath)
        : base(controllerId)
    {
        Platform = platform;
        string path = Path.Combine(driverDataDirectoryPath, uiFolder);
        // Throws when the folder holds no UI definition, so a missing uiFolder fails the entity at
        // construction rather than at first use.
        _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(path, resources.InitLogger)
            ?? throw new InvalidOperationException($"UiDefinition not found at '{path}'.");
        AddProperty(this, "extension:uiDefinition", _uiDefinition);
        // Both extension executors are given GetCommand to look commands up by id.
        AddCommand(this, "extension:doCommand",
            new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
        AddCommand(this, "extension:setPropertyValue",
            new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));
        LabelProperties.Register(
            (id, property) => AddProperty(this, id, property), () => Platform.Strings);
    }

    protected LutronPlatformDriver Platform { get; }
    protected LutronController Controller => Platform.Controller;
    protected Strings Strings => Platform.Strings;
    /// <summary>
    /// Starts true, so values assigned before Start update fields without sending notifications.
    /// </summary>
    protected bool Suppress { get; set; } = true;
    protected bool Started { get; private set; }

    [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
    public bool OnlineIndicatorIsOnline
    {
        get => _isOnline;
        private set => Set("onlineIndicator:isOnline", value, ref _isOnline);
    }

    [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
    public bool ReadyIndicatorIsReady
    {
        get => _isReady;
        private set => Set("readyIndicator:isReady", value, ref _isReady);
    }

    [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label",
        Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string DeviceLabel
    {
        get => _deviceLabel;
        protected set => Set("deviceLabel", value, ref _deviceLabel);
    }

    [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
    [EntityPropertyMetadata(ExtensionUiProperty = true)]
    public string TileStatus
    {
        get => _tileStatus;
        protected set => Set("tileStatus", value, ref _tileStatus);
    }

    /// <summary>Platform lifecycle callback; resumes notifications.</summary>
    public void Start()
    {
        // Notifications must be on before the indicators are set, otherwise their changes would be
        // stored silently. Ready only notifies if it was false, and the online value is read fresh
        // from the controller.
        Started = true;
        Suppress = false;
        ReadyIndicatorIsReady = true;
        OnlineIndicatorIsOnline = Controller.IsOnline;
        DriverEntityValue? uiValue = _uiDefinition.GetValue(null, null);
        if (uiValue.HasValue)
        {
            NotifyPropertyChanged("extension:uiDefinition", uiValue.Value);
        }

        // Refresh is virtual, so subclasses can push their own state here after the labels.
        Refresh();
    }

    public virtual void Stop()
    {
        // Suppress stays false, so these changes and any later Set calls still notify after Stop.
        ReadyIndicatorIsReady = false;
        OnlineIndicatorIsOnline = false;
    }

    public void SetOnline(bool online)
    {
        OnlineIndicatorIsOnline = online;
    }

    public virtual void Refresh()
    {
        LabelProperties.NotifyAll(NotifyPropertyChanged, Strings);
    }

    /// <summary>
    /// Callers check this before acting on a command; when the platform is unlicensed it logs the
    /// ignored command with this entity's id and returns true.
    /// </summary>
    protected bool Blocked()
    {
        if (!Platform.IsLicensed)
        {
            Platform.LogInfo(ControllerId + ": comando ignorado (licença)");
            return true;
        }

        return false;
    }

    protected void Set(string id, string value, ref string field)
    {
        // Null is stored as an empty string, so setting null over an empty value does not notify.
        value = value ?? string.Empty;
        if (string.Equals(field, value, StringComparison.Ordinal))
        {
            return;
        }

        field = value;
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }

    protected void Set(string id, bool value, ref bool field)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }

    protected void Set(string id, double value, ref double field)
    {
        // double.Equals treats NaN as equal to NaN, unlike ==, so repeated NaN values do not
        // notify.
        if (field.Equals(value))
        {
            return;
        }

        field = value;
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }

    /// <summary>
    /// Unlike Set, these push a value without comparing or storing it, still honouring Suppress.
    /// </summary>
    protected void Notify(string id, string value)
    {
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value ?? string.Empty));
        }
    }

    protected void Notify(string id, bool value)
    {
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }

    protected void Notify(string id, double value)
    {
        if (!Suppress)
        {
            NotifyPropertyChanged(id, new DriverEntityValue(value));
        }
    }
}
