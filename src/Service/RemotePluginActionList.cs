/*
 * Holds data models describing a remote plugin's actions: a list model with commands and
 * adjustments, and a shared base with name, display, description and group fields. Every
 * constructor of each subclass sets ActionType from RemotePluginActionType, so the stored number
 * matches the subclass.
 */
namespace Zalbevan.Service
{
    using System.Collections.Generic;

    public class RemotePluginActionListModel
    {
        /// <summary>
        /// Both lists start empty rather than null, but the public setters can replace them with
        /// any value, including null.
        /// </summary>
        private List<RemotePluginCommandModel> _commands = new List<RemotePluginCommandModel>();
        private List<RemotePluginAdjustmentModel> _adjustments = new List<RemotePluginAdjustmentModel>();

        public List<RemotePluginCommandModel> Commands { get => this._commands; set => this._commands = value; }

        public List<RemotePluginAdjustmentModel> Adjustments { get => this._adjustments; set => this._adjustments = value; }
    }

    public abstract class RemotePluginActionModel
    {
        /// <summary>
        /// Stored as an int cast from RemotePluginActionType, not as the enum itself.
        /// </summary>
        private int _actionType;
        private string _name;
        private string _displayName;
        private string _description;
        private string _groupName;

        public int ActionType { get => this._actionType; set => this._actionType = value; }

        public string Name { get => this._name; set => this._name = value; }

        public string DisplayName { get => this._displayName; set => this._displayName = value; }

        public string Description { get => this._description; set => this._description = value; }

        public string GroupName { get => this._groupName; set => this._groupName = value; }

        /// <summary>
        /// Leaves every text field null; subclasses still set ActionType.
        /// </summary>
        public RemotePluginActionModel()
        {
        }

        protected RemotePluginActionModel(string name, string displayName, string description, string groupName)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.Description = description;
            this.GroupName = groupName;
        }
    }

    public class RemotePluginAdjustmentModel : RemotePluginActionModel
    {
        private bool _hasReset;
        private string _resetCommandName;

        public bool HasReset { get => this._hasReset; set => this._hasReset = value; }

        public string ResetCommandName { get => this._resetCommandName; set => this._resetCommandName = value; }

        /// <summary>
        /// HasReset stays false and ResetCommandName null until they are assigned.
        /// </summary>
        public RemotePluginAdjustmentModel()
        {
            this.ActionType = (Int32)RemotePluginActionType.Adjustment;
        }

        public RemotePluginAdjustmentModel(string name, string displayName, string description, string groupName, string resetCommandName)
            : base(name, displayName, description, groupName)
        {
            this.ActionType = (Int32)RemotePluginActionType.Adjustment;
            this.ResetCommandName = resetCommandName;
            // HasReset is derived only here: a null or empty resetCommandName gives false, and any
            // other string gives true. After construction the two properties can be set
            // independently.
            this.HasReset = string.IsNullOrEmpty(resetCommandName) is false;
        }
    }

    public class RemotePluginCommandModel : RemotePluginActionModel
    {
        public RemotePluginCommandModel()
        {
            this.ActionType = (Int32)RemotePluginActionType.Command;
        }

        public RemotePluginCommandModel(string name, string displayName, string description, string groupName)
            : base(name, displayName, description, groupName)
        {
            this.ActionType = (Int32)RemotePluginActionType.Command;
        }
    }
}
