*!* Keeps short notes in a table.
DEFINE CLASS NotesCommand AS Custom OLEPUBLIC
	oCon = .NULL.
	oArgs = .NULL.

	*!* Adds a note.
	*!* @example notes add "buy milk" --priority 2
	*!* @exit 10 the table is locked
	*!* @tcText <text> The text of the note
	*!* @tnPriority -p,--priority =1 How urgent it is
	*!* @tlPinned --pinned Keep it on top
	PROCEDURE Add(tcText, tnPriority, tlPinned)
		RETURN .T.
	ENDPROC

	*!* Lists the notes.
	*!* @readonly
	*!* @tcSort --sort :date|priority =date The order
	*!* @tdSince --since Only notes since this day
	PROCEDURE List(tcSort, tdSince)
		RETURN .T.
	ENDPROC

	*!* Locks the table.
	*!* @tcReason <reason> Why
	PROCEDURE Lock(tcReason)
		RETURN .T.
	ENDPROC
ENDDEFINE
