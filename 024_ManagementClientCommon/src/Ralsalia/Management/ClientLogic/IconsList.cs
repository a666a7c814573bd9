/*
 * Collects the relative paths of icon images used by the management client, grouped by the column
 * or toolbar they decorate: connection and alarm states, event severity and acknowledgement,
 * transaction and task status, toolbar buttons, capture actions and proxy state. Every path is the
 * Images\ folder prefix joined with a file name.
 */
namespace Ralsalia.Management.ClientLogic 
{
    public static class IconsList
    {
        /// <summary>
        /// Changing this prefix moves every icon below to another folder at once, because each path
        /// is built from it when the type initializes.
        /// </summary>
        const string ICON_LIB = @"Images\";

        /// <summary>
        /// Values are fixed at type initialization; the fields are writable, so a reassignment is
        /// seen by every later reader.
        /// </summary>
        public static string CVD_CONNECTED = ICON_LIB + @"icon_connected.png";
        public static string CVD_CONNECTED_SUSPENDED = ICON_LIB + @"icon_connect_suspended.png";
        public static string CVD_DISCONNECTED = ICON_LIB + @"icon_disconnected.png";
        public static string CVD_DISCONNECTED_SUSPENDED = ICON_LIB + @"icon_disconnect_suspended.png";
        /// <summary>
        /// Header images pair with the state icons of the same group above them.
        /// </summary>
        public static string CVD_CONNECTION_STATE = ICON_LIB + @"connection_state_header.png";

        /// <summary>
        /// Alarm on and off images, followed by their header.
        /// </summary>
        public static string CVD_ALARM_ON = ICON_LIB + @"icon_alarm_on.png";
        public static string CVD_ALARM_OFF = ICON_LIB + @"icon_alarm_off.png";
        public static string CVD_ALARM_STATE = ICON_LIB + @"alarm_header.png";

        /// <summary>
        /// Event severity levels are critical, warning and info, followed by their header.
        /// </summary>
        public static string EVENT_CRITICAL = ICON_LIB + @"icon_critical.png";
        public static string EVENT_WARNING = ICON_LIB + @"icon_warning.png";
        public static string EVENT_INFO = ICON_LIB + @"icon_info.png";
        public static string EVENT_SEVERITY = ICON_LIB + @"sevirity_header.png";

        public static string EVENT_ACK = ICON_LIB + @"icon_ack.png";
        public static string EVENT_ACK_HEADER = ICON_LIB + @"event_ack_header.png";

        /// <summary>
        /// The three transaction outcomes are success, failure and in progress.
        /// </summary>
        public static string TRANSACTION_SUCCESS = ICON_LIB + @"icon_success.png";
        public static string TRANSACTION_FAIL = ICON_LIB + @"icon_fail.png";
        public static string TRANSACTION_IN_PROGRESS = ICON_LIB + @"icon_progress.png";

        /// <summary>
        /// Task status images have no icon_ prefix, unlike the event and transaction images.
        /// </summary>
        public static string TASK_STATUS_TYPE_CANCELED = ICON_LIB + @"canceled.png";
        public static string TASK_STATUS_TYPE_DONE = ICON_LIB + @"done.png";
        public static string TASK_STATUS_TYPE_FAILED = ICON_LIB + @"failed.png";
        public static string TASK_STATUS_TYPE_PAUSED = ICON_LIB + @"paused.png";
        public static string TASK_STATUS_TYPE_RUNNING = ICON_LIB + @"running.png"; 
        public static string TASK_STATUS_TYPE_HEADER = ICON_LIB + @"status_type_header.png";

        /// <summary>
        /// Toolbar button images; these follow the toolbar_&lt;action&gt;.png pattern.
        /// </summary>
        public static string TOOLBAR_ADD = ICON_LIB + @"toolbar_add.png";
        public static string TOOLBAR_DELETE = ICON_LIB + @"toolbar_delete.png";
        public static string TOOLBAR_REFRESH = ICON_LIB + @"toolbar_refresh.png";
        public static string TOOLBAR_PROPERTIES = ICON_LIB + @"toolbar_properties.png";
        public static string TOOLBAR_ASSIGNBI = ICON_LIB + @"toolbar_assignBI.png";
        public static string TOOLBAR_UPDATE_APP_LAYERS = ICON_LIB + @"toolbar_update_app_layers.png";
        public static string TOOLBAR_ASSIGNPOLICY = ICON_LIB + @"toolbar_assignPolicy.png";
        public static string TOOLBAR_SYNC = ICON_LIB + @"toolbar_sync.png";
        public static string TOOLBAR_REJECT = ICON_LIB + @"toolbar_reject.png";
        public static string TOOLBAR_RESTORE = ICON_LIB + @"toolbar_restore.png";
        public static string TOOLBAR_UPGRADE_BI = ICON_LIB + @"toolbar_upgradeBI.png";
        public static string TOOLBAR_UPGRADE_POLICY = ICON_LIB + @"toolbar_upgradePolicy.png";
        public static string TOOLBAR_SHOW = ICON_LIB + @"toolbar_show.png";
        public static string TOOLBAR_WIZARD = ICON_LIB + @"toolbar_wizard.png";
        public static string TOOLBAR_EDIT = ICON_LIB + @"toolbar_edit.png";
        public static string TOOLBAR_DISTRIBUTE = ICON_LIB + @"toolbar_distribute.png";
        public static string TOOLBAR_DELETE_ALL = ICON_LIB + @"toolbar_deleteAll.png";
        public static string TOOLBAR_DELETE_ACK = ICON_LIB + @"toolbar_deleteAck.png";
        public static string TOOLBAR_REINSTATE = ICON_LIB + @"toolbar_reinstate.png";
        public static string TOOLBAR_ACK = ICON_LIB + @"toolbar_ack.png";

        /// <summary>
        /// Capture and server toolbar images; TOOLBAR_SAVE points at an icon_ file, and
        /// TOOLBAR_FINISH_APP_CAPTURE points at a file named "finalize".
        /// </summary>
        public static string TOOLBAR_CAPTURE = ICON_LIB + @"toolbar_capture.png";
        public static string TOOLBAR_START_APP_CAPTURE = ICON_LIB + @"toolbar_start_app_capture.png";
        public static string TOOLBAR_FINISH_APP_CAPTURE = ICON_LIB + @"toolbar_finalize_app_capture.png";
        public static string TOOLBAR_SAVE = ICON_LIB + @"icon_save.png";
        public static string TOOLBAR_CONF_SERVER = ICON_LIB + @"toolbar_configure_server.png";

        /// <summary>
        /// For proxy state, PROXY_PAUSE uses the reject image and PROXY_ENABLED the accept image.
        /// </summary>
        public static string PROXY_PAUSE = ICON_LIB + @"proxy_reject.png";
        public static string PROXY_ENABLED = ICON_LIB + @"proxy_accept.png";
        public static string PROXY_HEADER = ICON_LIB + @"proxy_header.png";
    }
}
