/*
 * Lists the kinds of tree nodes, from databases and their object folders to server panels, plus
 * the view modes.
 */
namespace MySQLFront;

internal enum NodeKind
{
	Db,
	ProceduresFolder,
	FunctionsFolder,
	TriggersFolder,
	EventsFolder,
	Table,
	View,
	Procedure,
	Function,
	Trigger,
	Event,
	SequencesFolder,
	Sequence,
	Processes,
	Users,
	Variables,
	ServerStatus,
	Replication,
	Galera,
	Plugins,
	Engines
}

internal enum ViewMode
{
	Objects,
	Data,
	ObjectIde,
	SqlEditor
}
