/*
 * Defines the SQLite schema history of the local database as a fixed list of version entries,
 * oldest first: v5_5_9, 1000, 1001, 1002 and 1003. Each entry pairs the CREATE TABLE statements
 * for every table at that version with a list of upgrade statements, which is empty for the first
 * entry; the first entry also carries a tab-separated column description. The entries are built
 * from the SQL text constants and fields below. Two helpers generate the App_Settings type
 * conversions by adding a column, copying values, swapping names and dropping the old column.
 * Static field initializers run before the static constructor, so every script exists before the
 * list is filled and exposed through Data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RALNONIA
{
    /// <summary>
    /// Static, so the version list is built once and shared by every caller.
    /// </summary>
    internal static class DatabaseMigratorDataFactory
    {
        /// <summary>
        /// Assigned once, in the static constructor. The List behind it is handed out typed as
        /// IEnumerable, so callers see it as read-only unless they cast.
        /// </summary>
        private static readonly IEnumerable<DatabaseMigratorData> _data;

        /// <summary>
        /// Returns the same list instance on every read, so all callers share the entries built
        /// once; calling a Get method directly builds a fresh, separate entry instead.
        /// </summary>
        internal static IEnumerable<DatabaseMigratorData> Data => _data;
        /// <summary>
        /// Fresh-install layout of App_Settings, reused unchanged in the create list of all five
        /// versions, so an edit here changes the new tables of every version. SQLite matches
        /// identifiers without regard to case, so PRIMARY KEY('ID' AUTOINCREMENT) targets the id
        /// column; with id declared INTEGER it becomes the rowid alias, and new rows get ids that
        /// do not reuse those of deleted rows. Nearly every flag is BOOL NOT NULL with a default,
        /// while recovery_days is a nullable INTEGER defaulting to 7.
        /// </summary>
        private const string createTab_App_Settings_v5_5_9 = @"
            CREATE TABLE 'App_Settings' (
                'id'                                     INTEGER,
                'rid'                                    TEXT,
                'notification_sound'                     BOOL   NOT NULL   DEFAULT false,
                'check_certificate'                      BOOL   NOT NULL   DEFAULT false,
                'default_view'                           TEXT   NOT NULL   DEFAULT Items,
                'show_owner'                             BOOL   NOT NULL   DEFAULT true,
                'caching'                                BOOL   NOT NULL   DEFAULT true,
                'delete_data'                            BOOL   NOT NULL   DEFAULT false,
                'store_session'                          BOOL   NOT NULL   DEFAULT true,
                'offline_mode'                           BOOL   NOT NULL   DEFAULT false,
                'delete_offline_password_after_logout'   BOOL   NOT NULL   DEFAULT false,
                'wifi_sync'                              BOOL   NOT NULL   DEFAULT true,
                'background_sync'                        BOOL   NOT NULL   DEFAULT true,
                'user_mode'                              INTEGER   NOT NULL   DEFAULT 2,
                'start_on_startup'                       BOOL   NOT NULL   DEFAULT true,
                'chat_notification_popup'                BOOL   NOT NULL   DEFAULT true,
                'chat_notification_sound'                BOOL   NOT NULL   DEFAULT false,
                'chat_only_synced_box'                   BOOL   NOT NULL   DEFAULT false,
                'enablessologin'                         BOOL   NOT NULL   DEFAULT false,
                'singlesignon'                           BOOL   NOT NULL   DEFAULT false,
                'sso_proxy'                              TEXT,
                'samlenable'                             BOOL   NOT NULL   DEFAULT false,
                'samlloginurl'                           TEXT,
                'data_directory'                         TEXT,
                'multiple_account'                       BOOL   NOT NULL   DEFAULT false,
                'exclude_hidden_files'                   BOOL   NOT NULL   DEFAULT true,
                'exclude_extensions'                     BOOL   NOT NULL   DEFAULT false,
                'extenstion_list'                        TEXT,
                'mark_download_file_read'                BOOL   NOT NULL   DEFAULT false,
                'eventslog'                              BOOL   NOT NULL   DEFAULT true,
                'recovery'                               BOOL   NOT NULL   DEFAULT true,
                'recovery_days'                          INTEGER   DEFAULT 7,
                'ptstore'                                TEXT,
                'server_delete'                          BOOL   NOT NULL   DEFAULT false,
                'delete_file_after_update'               BOOL   NOT NULL   DEFAULT false,
                'overlay_enabled'                        BOOL   NOT NULL   DEFAULT true,
            PRIMARY KEY('ID' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// One row per dirpath, the primary key. id is NOT NULL with a NULL default, so an insert
        /// that leaves id out fails the constraint, and every row must supply it. Shared by all
        /// five create lists.
        /// </summary>
        private const string createTab_Block_Info_v5_5_9 = @"
            CREATE TABLE 'Block_Info' (
                'id'         TEXT   NOT NULL   DEFAULT (null),
                'pid'        TEXT,
                'bid'        TEXT   NOT NULL,
                'name'       TEXT   NOT NULL,
                'dirpath'    TEXT   NOT NULL,
                'isfolder'   BOOL   NOT NULL,
            PRIMARY KEY('dirpath')
            );
        ";
        /// <summary>
        /// Keyed on the pair (id, rid), so the same id may appear once per rid. Both key columns
        /// are NOT NULL, and as with Block_Info an insert must supply id.
        /// </summary>
        private const string createTab_Box_Info_v5_5_9 = @"
            CREATE TABLE 'Box_Info' (
                'id'           TEXT   NOT NULL   DEFAULT (null),
                'pid'          TEXT,
                'bid'          TEXT   NOT NULL,
                'name'         TEXT   NOT NULL,
                'json'         TEXT,
                'dirpath'      TEXT   NOT NULL,
                'isfolder'     BOOL   NOT NULL,
                'isbox'        BOOL   NOT NULL,
                'owner'        BOOL   NOT NULL,
                'rid'          TEXT   NOT NULL,
                'localtime'    DATETIME,
                'servertime'   DATETIME,
                'created'      DATETIME,
                'updated'      DATETIME,
                'nodeid'       TEXT,
                'locked'       TEXT,
                'issecure'     BOOL   NOT NULL   DEFAULT false,
                'overlay'      BOOL   NOT NULL   DEFAULT true,
            PRIMARY KEY('ID', 'rid')
            );
        ";
        /// <summary>
        /// id is an autoincrementing rowid alias even though it is declared NOT NULL, because an
        /// omitted rowid alias is assigned a value rather than left NULL. seqno is TEXT with the
        /// text default '0', so it compares as text: '10' sorts before '9'.
        /// </summary>
        private const string createTab_Box_Mapping_v5_5_9 = @"
            CREATE TABLE 'Box_Mapping' (
                'id'                 INTEGER   NOT NULL,
                'bid'                TEXT   NOT NULL,
                'box_name'           TEXT   NOT NULL,
                'rid'                TEXT   NOT NULL,
                'auto_sync'          BOOL   NOT NULL   DEFAULT true,
                'interval'           TEXT,
                'mapped_directory'   TEXT   NOT NULL,
                'parent'             BOOL   NOT NULL   DEFAULT true,
                'last_sync'          TEXT,
                'issecure'           BOOL   NOT NULL   DEFAULT false,
                'isoffline'          BOOL   NOT NULL   DEFAULT false,
                'seqno'              TEXT   NOT NULL   DEFAULT '0',
            PRIMARY KEY('ID' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// Keyed on fid alone; json and name are required. The column is spelled dirPath here, but
        /// SQLite column names ignore case, so queries naming dirpath still find it.
        /// </summary>
        private const string createTab_Folder_Info_v5_5_9 = @"
            CREATE TABLE 'Folder_Info' (
                'fid'        TEXT   NOT NULL,
                'pid'        TEXT   NOT NULL,
                'bid'        TEXT   NOT NULL,
                'json'       TEXT   NOT NULL,
                'name'       TEXT   NOT NULL,
                'dirPath'    TEXT,
                'isfolder'   BOOL,
                'created'    DATETIME,
                'updated'    DATETIME,
            PRIMARY KEY('fid')
            );
        ";
        /// <summary>
        /// Every column is nullable. The BOOL defaults apply only when a column is omitted, so an
        /// explicit NULL is stored as NULL. id is the same AUTOINCREMENT rowid alias as in
        /// App_Settings.
        /// </summary>
        private const string createTab_Proxy_Settings_v5_5_9 = @"
            CREATE TABLE 'Proxy_Settings' (
                'id'                           INTEGER,
                'proxy_address'                TEXT,
                'proxy_port'                   TEXT,
                'is_proxy_attached'            BOOL   DEFAULT false,
                'is_proxy_password_required'   BOOL   DEFAULT false,
                'proxy_username'               TEXT,
                'proxy_password'               TEXT,
                'no_proxy'                     BOOL   DEFAULT true,
                'created'                      DATETIME,
                'updated'                      DATETIME,
            PRIMARY KEY('ID' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// Pre-1002 layout, with one row per dirpath. It stays in the create lists of v5_5_9, 1000
        /// and 1001 and is replaced by createTab_Syncing_Info_1002 from 1002 on.
        /// </summary>
        private const string createTab_Syncing_Info_v5_5_9 = @"
            CREATE TABLE 'Syncing_Info' (
                'id'         TEXT,
                'pid'        TEXT,
                'bid'        TEXT,
                'name'       TEXT,
                'dirpath'    TEXT   NOT NULL,
                'isfolder'   BOOL   DEFAULT false,
            PRIMARY KEY('dirpath')
            );
        ";
        /// <summary>
        /// Key/value table added in 1001, with one row per Key. It appears in both the create list
        /// and the update list of 1001. The update creates it without IF NOT EXISTS, so that step
        /// expects a database where UI_Settings is absent.
        /// </summary>
        private const string createTab_UI_Settings_1001 = @"
            CREATE TABLE 'UI_Settings' (
	            'Key'	     TEXT NOT NULL,
	            'NET_Type'   TEXT,
	            'Value'	     TEXT,
	            PRIMARY KEY('Key')
            );
        ";
        /// <summary>
        /// One row per rid; every other column is nullable TEXT with no default. Unchanged across
        /// all five versions.
        /// </summary>
        private const string createTab_User_Info_v5_5_9 = @"
            CREATE TABLE 'User_Info' (
                'rid'            TEXT   NOT NULL,
                'drabevex_id'      TEXT,
                'jsession_id'    TEXT,
                'client_token'   TEXT,
                'client_type'    TEXT,
                'type'           TEXT,
                'nickname'       TEXT,
            PRIMARY KEY('rid')
            );
        ";
        /// <summary>
        /// Pre-1003 layout keyed on dirpath, so each path holds at most one row. Text columns
        /// default to the empty string rather than NULL, so omitted values read back as ''.
        /// Replaced by createTab_UnSynced_Object_1003 from 1003 on.
        /// </summary>
        private const string createTab_UnSynced_Object_v5_5_9 = @"
            CREATE TABLE 'UnSynced_Object' (
                'bid'          TEXT   DEFAULT '',
                'pid'          TEXT   DEFAULT '',
                'nid'          TEXT   DEFAULT '',
                'dirpath'      TEXT   NOT NULL,
                'isfolder'     BOOL   NOT NULL   DEFAULT false,
                'username'     TEXT   DEFAULT '',
                'fromcloud'    BOOL   NOT NULL   DEFAULT false,
                'nodeevent'    TEXT   DEFAULT '',
                'boxevent'     TEXT   DEFAULT '',
                'renamepath'   TEXT   DEFAULT '',
                'errortext'    TEXT   DEFAULT '',
            PRIMARY KEY('dirpath')
            );
        ";
        /// <summary>
        /// Script for the 1001 upgrade: one add/copy/rename/drop block per column, joined in the
        /// listed order into a single string. It is a static field initializer, which C# runs
        /// before the static constructor body, so it is built before Get_1001 reads it there. Each
        /// default passed here matches the DEFAULT of the same column in
        /// createTab_App_Settings_v5_5_9, so upgraded and fresh rows agree on defaults. ADD COLUMN
        /// appends, however, so in an upgraded table the converted columns end up after every
        /// unconverted column, in the order listed here.
        /// </summary>
        private static string updateTab_App_Settings_TextToBool_v5_5_9 = string.Join(";",
                ChangeColumnType_TextToBool("App_Settings", "notification_sound", false),
                ChangeColumnType_TextToBool("App_Settings", "check_certificate", false),
                ChangeColumnType_TextToBool("App_Settings", "show_owner", true),
                ChangeColumnType_TextToBool("App_Settings", "caching", true),
                ChangeColumnType_TextToBool("App_Settings", "delete_data", false),
                ChangeColumnType_TextToBool("App_Settings", "store_session", true),
                ChangeColumnType_TextToBool("App_Settings", "offline_mode", false),
                ChangeColumnType_TextToBool("App_Settings", "delete_offline_password_after_logout", false),
                ChangeColumnType_TextToBool("App_Settings", "wifi_sync", true),
                ChangeColumnType_TextToBool("App_Settings", "background_sync", true),
                ChangeColumnType_TextToBool("App_Settings", "start_on_startup", true),
                ChangeColumnType_TextToBool("App_Settings", "chat_notification_popup", true),
                ChangeColumnType_TextToBool("App_Settings", "chat_notification_sound", false),
                ChangeColumnType_TextToBool("App_Settings", "chat_only_synced_box", false),
                ChangeColumnType_TextToBool("App_Settings", "enablessologin", false),
                ChangeColumnType_TextToBool("App_Settings", "singlesignon", false),
                ChangeColumnType_TextToBool("App_Settings", "samlenable", false),
                ChangeColumnType_TextToBool("App_Settings", "multiple_account", false),
                ChangeColumnType_TextToBool("App_Settings", "exclude_hidden_files", true),
                ChangeColumnType_TextToBool("App_Settings", "exclude_extensions", false),
                ChangeColumnType_TextToBool("App_Settings", "mark_download_file_read", false),
                ChangeColumnType_TextToBool("App_Settings", "eventslog", true),
                ChangeColumnType_TextToBool("App_Settings", "recovery", true),
                ChangeColumnType_TextToInteger("App_Settings", "recovery_days", 7),
                ChangeColumnType_TextToBool("App_Settings", "server_delete", false),
                ChangeColumnType_TextToBool("App_Settings", "delete_file_after_update", false),
                ChangeColumnType_TextToBool("App_Settings", "overlay_enabled", true)
                );
        /// <summary>
        /// From 1002 on, Syncing_Info keeps only an autoincrementing id and dirpath. dirpath is no
        /// longer the key, so the same path can be recorded more than once. The same CREATE text is
        /// repeated in updateTab_Syncing_Info_1001_1002, and a change to one must be made in the
        /// other for fresh and upgraded databases to match.
        /// </summary>
        private static string createTab_Syncing_Info_1002 = @"
            CREATE TABLE 'Syncing_Info' (
                'id'         INTEGER,
                'dirpath'    TEXT   NOT NULL,
                PRIMARY KEY('id' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// The upgrade to 1002 drops Syncing_Info and recreates it rather than altering it, so any
        /// rows it held are not carried over. DROP TABLE without IF EXISTS also expects the table
        /// to be present.
        /// </summary>
        private static string updateTab_Syncing_Info_1001_1002 = @"
            DROP TABLE  Syncing_Info;
            CREATE TABLE 'Syncing_Info' (
                'id'         INTEGER,
                'dirpath'    TEXT   NOT NULL,
                PRIMARY KEY('id' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// From 1003 on, UnSynced_Object gains an autoincrementing id as its key, so several rows
        /// may share a dirpath; the other columns and defaults are unchanged from the v5_5_9
        /// layout. Its text is repeated in updateTab_UnSynced_Object_v5_5_9_1003 and must be kept
        /// in step with it.
        /// </summary>
        private static string createTab_UnSynced_Object_1003 = @"
            CREATE TABLE 'UnSynced_Object' (
                'id'            INTEGER,
	            'bid'           TEXT    DEFAULT '',
	            'pid'           TEXT    DEFAULT '',
	            'nid'           TEXT    DEFAULT '',
	            'dirpath'       TEXT    NOT NULL,
	            'isfolder'      BOOL    NOT NULL    DEFAULT false,
	            'username'      TEXT    DEFAULT '',
	            'fromcloud'     BOOL    NOT NULL    DEFAULT false,
	            'nodeevent'     TEXT    DEFAULT '',
	            'boxevent'      TEXT    DEFAULT '',
	            'renamepath'    TEXT    DEFAULT '',
	            'errortext'     TEXT    DEFAULT '',
	            PRIMARY KEY('id' AUTOINCREMENT)
            );
        ";
        /// <summary>
        /// The upgrade to 1003 replaces UnSynced_Object by dropping it, so rows recorded under the
        /// dirpath-keyed layout are discarded, not copied into the new table.
        /// </summary>
        private static string updateTab_UnSynced_Object_v5_5_9_1003 = @"
            DROP TABLE  UnSynced_Object;
            CREATE TABLE 'UnSynced_Object' (
                'id'            INTEGER,
	            'bid'           TEXT    DEFAULT '',
	            'pid'           TEXT    DEFAULT '',
	            'nid'           TEXT    DEFAULT '',
	            'dirpath'       TEXT    NOT NULL,
	            'isfolder'      BOOL    NOT NULL    DEFAULT false,
	            'username'      TEXT    DEFAULT '',
	            'fromcloud'     BOOL    NOT NULL    DEFAULT false,
	            'nodeevent'     TEXT    DEFAULT '',
	            'boxevent'      TEXT    DEFAULT '',
	            'renamepath'    TEXT    DEFAULT '',
	            'errortext'     TEXT    DEFAULT '',
	            PRIMARY KEY('id' AUTOINCREMENT)
            );
        ";

        /// <summary>
        /// Runs once, before the first use of any member of the class and after all static field
        /// initializers, which is what lets the Get methods read the scripts built there.
        /// </summary>
        static DatabaseMigratorDataFactory()
        {
            // Entries sit oldest first, and each update list is written against the tables of the
            // entry just before it. The update for 1002 drops the Syncing_Info that 1001 still
            // creates, and the update for 1003 drops the UnSynced_Object that 1002 still creates.
            _data = new List<DatabaseMigratorData>()
            {
                Get_v5_5_9(),
                Get_1000(),
                Get_1001(),
                Get_1002(),
                Get_1003(),
            };
        }

        /// <summary>
        /// Baseline entry. Its create list has no DB_Schema table, its update list is empty, and it
        /// is the only entry that carries a column description; the later entries pass null there.
        /// </summary>
        internal static DatabaseMigratorData Get_v5_5_9()
        {
            // Each line of the description has tab-separated fields: table, column, declared type,
            // a 1 or 0 not-null flag, default value (blank for none) and the column's position in
            // the primary key, with 0 when the column is not part of it. Box_Info shows id at 1
            // and rid at 2 for its two-column key. The App_Settings flags are described as TEXT,
            // the layout that the 1001 update converts to BOOL. In this verbatim string each ""
            // pair becomes one double-quote character.
            return new DatabaseMigratorData("v5_5_9", @"App_Settings	id	integer	0		1
App_Settings	rid	TEXT	0		0
App_Settings	notification_sound	Text	1	false	0
App_Settings	check_certificate	Text	1	true	0
App_Settings	default_view	TEXT	1	Items	0
App_Settings	show_owner	TEXT	1	true	0
App_Settings	caching	TEXT	1	true	0
App_Settings	delete_data	TEXT	1	false	0
App_Settings	store_session	TEXT	1	true	0
App_Settings	offline_mode	TEXT	1	false	0
App_Settings	delete_offline_password_after_logout	TEXT	1	false	0
App_Settings	wifi_sync	TEXT	1	true	0
App_Settings	background_sync	TEXT	1	true	0
App_Settings	user_mode	INTEGER	1	2	0
App_Settings	start_on_startup	TEXT	1	true	0
App_Settings	chat_notification_popup	TEXT	1	true	0
App_Settings	chat_notification_sound	TEXT	1	false	0
App_Settings	chat_only_synced_box	TEXT	1	false	0
App_Settings	enablessologin	TEXT	1	false	0
App_Settings	singlesignon	TEXT	1	false	0
App_Settings	sso_proxy	TEXT	0		0
App_Settings	samlenable	TEXT	1	false	0
App_Settings	samlloginurl	TEXT	0		0
App_Settings	data_directory	TEXT	0		0
App_Settings	multiple_account	TEXT	1	false	0
App_Settings	exclude_hidden_files	TEXT	1	true	0
App_Settings	exclude_extensions	TEXT	1	false	0
App_Settings	extenstion_list	TEXT	0		0
App_Settings	mark_download_file_read	TEXT	1	false	0
App_Settings	eventslog	TEXT	1	true	0
App_Settings	recovery	TEXT	1	true	0
App_Settings	recovery_days	TEXT	0	7	0
App_Settings	ptstore	TEXT	0		0
App_Settings	server_delete	TEXT	1	false	0
App_Settings	auto_checkin	TEXT	1	false	0
App_Settings	delete_file_after_update	TEXT	1	false	0
App_Settings	overlay_enabled	TEXT	1	true	0
Block_Info	id	TEXT	1	null	0
Block_Info	pid	TEXT	0		0
Block_Info	bid	TEXT	1		0
Block_Info	name	TEXT	1		0
Block_Info	dirpath	TEXT	1		1
Block_Info	isfolder	BOOL	1		0
Box_Info	id	TEXT	1	null	1
Box_Info	pid	TEXT	0		0
Box_Info	bid	TEXT	1		0
Box_Info	name	TEXT	1		0
Box_Info	json	TEXT	0		0
Box_Info	dirpath	TEXT	1		0
Box_Info	isfolder	BOOL	1		0
Box_Info	isbox	BOOL	1		0
Box_Info	owner	BOOL	1		0
Box_Info	rid	TEXT	1		2
Box_Info	localtime	DATETIME	0		0
Box_Info	servertime	DATETIME	0		0
Box_Info	created	DATETIME	0		0
Box_Info	updated	DATETIME	0		0
Box_Info	nodeid	TEXT	0		0
Box_Info	locked	TEXT	0		0
Box_Info	issecure	BOOL	1	0	0
Box_Info	overlay	BOOL	1	1	0
Box_Mapping	id	INTEGER	1		1
Box_Mapping	bid	TEXT	1		0
Box_Mapping	box_name	TEXT	1		0
Box_Mapping	rid	TEXT	1		0
Box_Mapping	auto_sync	BOOL	1	true	0
Box_Mapping	interval	TEXT	0		0
Box_Mapping	mapped_directory	TEXT	1		0
Box_Mapping	parent	BOOL	1	true	0
Box_Mapping	last_sync	TEXT	0		0
Box_Mapping	issecure	BOOL	1	0	0
Box_Mapping	isoffline	BOOL	1	false	0
Box_Mapping	seqno	TEXT	1	0	0
Folder_Info	fid	TEXT	1		1
Folder_Info	pid	TEXT	1		0
Folder_Info	bid	TEXT	1		0
Folder_Info	json	TEXT	1		0
Folder_Info	name	TEXT	1		0
Folder_Info	dirPath	TEXT	0		0
Folder_Info	isfolder	BOOL	0		0
Folder_Info	created	DATETIME	0		0
Folder_Info	updated	DATETIME	0		0
Proxy_Settings	id	INTEGER	0		1
Proxy_Settings	proxy_address	TEXT	0		0
Proxy_Settings	proxy_port	TEXT	0		0
Proxy_Settings	is_proxy_attached	BOOL	0	false	0
Proxy_Settings	is_proxy_password_required	BOOL	0	false	0
Proxy_Settings	proxy_username	TEXT	0		0
Proxy_Settings	proxy_password	TEXT	0		0
Proxy_Settings	no_proxy	BOOL	0	true	0
Proxy_Settings	created	DATETIME	0		0
Proxy_Settings	updated	DATETIME	0		0
Syncing_Info	id	TEXT	0	""	0
Syncing_Info	pid	TEXT	0	""	0
Syncing_Info	bid	TEXT	0	""	0
Syncing_Info	name	TEXT	0	""	0
Syncing_Info	dirpath	TEXT	1		1
Syncing_Info	isfolder	BOOL	0	0	0
UnSynced_Object	bid	TEXT	0	""	0
UnSynced_Object	pid	TEXT	0	""	0
UnSynced_Object	nid	TEXT	0	""	0
UnSynced_Object	dirpath	TEXT	1		1
UnSynced_Object	isfolder	BOOL	1		0
UnSynced_Object	username	TEXT	0	""	0
UnSynced_Object	fromcloud	BOOL	1		0
UnSynced_Object	nodeevent	TEXT	0	""	0
UnSynced_Object	boxevent	TEXT	0	""	0
UnSynced_Object	renamepath	TEXT	0	""	0
UnSynced_Object	errortext	TEXT	0	""	0
User_Info	rid	TEXT	1		1
User_Info	drabevex_id	TEXT	0		0
User_Info	jsession_id	TEXT	0		0
User_Info	client_token	TEXT	0		0
User_Info	client_type	TEXT	0		0
User_Info	type	TEXT	0		0
User_Info	nickname	TEXT	0		0",
                new List<string>()
                {
                    createTab_App_Settings_v5_5_9,
                    createTab_Block_Info_v5_5_9,
                    createTab_Box_Info_v5_5_9,
                    createTab_Box_Mapping_v5_5_9,
                    createTab_Folder_Info_v5_5_9,
                    createTab_Proxy_Settings_v5_5_9,
                    createTab_Syncing_Info_v5_5_9,
                    createTab_User_Info_v5_5_9,
                    createTab_UnSynced_Object_v5_5_9,
                },
                new List<string>()
                {
                });
        }

        /// <summary>
        /// Adds the DB_Schema table from SQLiteSchemaService to the v5_5_9 tables. Its update list
        /// creates only that table, so the other tables pass through unchanged.
        /// </summary>
        internal static DatabaseMigratorData Get_1000()
        {
            // DB_Schema's ID is an INTEGER primary key, so an insert that leaves ID out gets the
            // next free number and the table keeps one row per version. Both timestamps are filled
            // in by SQLite when a row is inserted, one in UTC and one in local time, with
            // millisecond precision.
            return new DatabaseMigratorData("1000", null,
                new List<string>()
                {
                    SQLiteSchemaService.createTab_DB_Schema_v1,
                    createTab_App_Settings_v5_5_9,
                    createTab_Block_Info_v5_5_9,
                    createTab_Box_Info_v5_5_9,
                    createTab_Box_Mapping_v5_5_9,
                    createTab_Folder_Info_v5_5_9,
                    createTab_Proxy_Settings_v5_5_9,
                    createTab_Syncing_Info_v5_5_9,
                    createTab_User_Info_v5_5_9,
                    createTab_UnSynced_Object_v5_5_9,
                },
                new List<string>()
                {
                    SQLiteSchemaService.createTab_DB_Schema_v1
                });
        }

        /// <summary>
        /// The create list differs from 1000 only by UI_Settings. The update runs the App_Settings
        /// TEXT-to-BOOL/INTEGER script first and then creates UI_Settings.
        /// </summary>
        internal static DatabaseMigratorData Get_1001()
        {
            return new DatabaseMigratorData("1001", null,
                new List<string>()
                {
                    SQLiteSchemaService.createTab_DB_Schema_v1,
                    createTab_App_Settings_v5_5_9,
                    createTab_Block_Info_v5_5_9,
                    createTab_Box_Info_v5_5_9,
                    createTab_Box_Mapping_v5_5_9,
                    createTab_Folder_Info_v5_5_9,
                    createTab_Proxy_Settings_v5_5_9,
                    createTab_Syncing_Info_v5_5_9,
                    createTab_UI_Settings_1001,
                    createTab_User_Info_v5_5_9,
                    createTab_UnSynced_Object_v5_5_9,
                },
                new List<string>()
                {
                    updateTab_App_Settings_TextToBool_v5_5_9,
                    createTab_UI_Settings_1001
                });
        }

        /// <summary>
        /// Differs from 1001 only in Syncing_Info, which both lists switch to the 1002 layout.
        /// </summary>
        internal static DatabaseMigratorData Get_1002()
        {
            return new DatabaseMigratorData("1002", null,
                new List<string>()
                {
                    SQLiteSchemaService.createTab_DB_Schema_v1,
                    createTab_App_Settings_v5_5_9,
                    createTab_Block_Info_v5_5_9,
                    createTab_Box_Info_v5_5_9,
                    createTab_Box_Mapping_v5_5_9,
                    createTab_Folder_Info_v5_5_9,
                    createTab_Proxy_Settings_v5_5_9,
                    createTab_Syncing_Info_1002,
                    createTab_UI_Settings_1001,
                    createTab_User_Info_v5_5_9,
                    createTab_UnSynced_Object_v5_5_9,
                },
                new List<string>()
                {
                    updateTab_Syncing_Info_1001_1002
                });
        }

        /// <summary>
        /// Latest entry. It differs from 1002 only in UnSynced_Object, which both lists switch to
        /// the id-keyed layout.
        /// </summary>
        internal static DatabaseMigratorData Get_1003()
        {
            return new DatabaseMigratorData("1003", null,
                new List<string>()
                {
                    SQLiteSchemaService.createTab_DB_Schema_v1,
                    createTab_App_Settings_v5_5_9,
                    createTab_Block_Info_v5_5_9,
                    createTab_Box_Info_v5_5_9,
                    createTab_Box_Mapping_v5_5_9,
                    createTab_Folder_Info_v5_5_9,
                    createTab_Proxy_Settings_v5_5_9,
                    createTab_Syncing_Info_1002,
                    createTab_UI_Settings_1001,
                    createTab_User_Info_v5_5_9,
                    createTab_UnSynced_Object_1003,
                },
                new List<string>()
                {
                    updateTab_UnSynced_Object_v5_5_9_1003
                });
        }

        /// <summary>
        /// Builds six statements that turn a TEXT column holding 'true'/'false' into a BOOL NOT
        /// NULL column under the same name. Example for caching with default true: caching_bool is
        /// added with DEFAULT 1, so every existing row starts at 1; rows whose caching is 'false'
        /// or 'False' are then set to 0; the old column is renamed caching_old, caching_bool is
        /// renamed caching, and caching_old is dropped.
        /// </summary>
        private static string ChangeColumnType_TextToBool(string tableName, string colName, bool defaultValue)
        {
            // Interpolating the bool itself would print True or False, so the SQL gets 1 or 0
            // instead. The default is non-null, which SQLite requires when ADD COLUMN declares NOT
            // NULL.
            var dValue = defaultValue == true ? 1 : 0;
            var queryBuilder = new StringBuilder();
            // Both 'true' and 'True' are listed because = uses case-sensitive BINARY comparison by
            // default. Any other value, such as 'TRUE', '1' or NULL, matches neither UPDATE and
            // keeps the default from ADD COLUMN. The old column must be renamed away first,
            // because the new one cannot take a name that is still in use.
            queryBuilder.Append($@"
                ALTER TABLE {tableName} ADD COLUMN {colName}_bool BOOL NOT NULL DEFAULT {dValue};
                UPDATE {tableName} SET {colName}_bool = 1 WHERE {colName} = 'true' or {colName} = 'True';
                UPDATE {tableName} SET {colName}_bool = 0 WHERE {colName} = 'false' or {colName} = 'False';
                ALTER TABLE {tableName} RENAME COLUMN {colName} TO {colName}_old;
                ALTER TABLE {tableName} RENAME COLUMN {colName}_bool TO {colName};
                ALTER TABLE {tableName} DROP COLUMN {colName}_old;
            ");
            return queryBuilder.ToString();
        }
        /// <summary>
        /// Same rename-and-drop sequence as the BOOL conversion, but for a TEXT column that becomes
        /// INTEGER. Each row keeps its own value; the default only fills rows whose old value is NULL.
        /// </summary>
        private static string ChangeColumnType_TextToInteger(string tableName, string colName, int defaultValue = 0)
        {
            var queryBuilder = new StringBuilder();
            // Copying into an INTEGER column applies INTEGER affinity, so text such as '14' is
            // stored as the integer 14, while text that does not look like a number stays text.
            // The added column has no NOT NULL, which matches recovery_days in
            // createTab_App_Settings_v5_5_9.
            queryBuilder.Append($@"
                ALTER TABLE {tableName} ADD COLUMN {colName}_int INTEGER DEFAULT {defaultValue};
                UPDATE {tableName} SET {colName}_int = {colName} WHERE {colName} IS NOT NULL;
                ALTER TABLE {tableName} RENAME COLUMN {colName} TO {colName}_old;
                ALTER TABLE {tableName} RENAME COLUMN {colName}_int TO {colName};
                ALTER TABLE {tableName} DROP COLUMN {colName}_old;
            ");
            return queryBuilder.ToString();
        }

    }
}
