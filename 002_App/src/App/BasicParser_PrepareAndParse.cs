/*
 * Prepares and scans source text for BasicParser. A directive pass expands LIBRARY files and
 * %name% macro references in place, and small cursor helpers match, consume and read text. Every
 * member shares the Position cursor into SelectedKey: reads advance it, and expansions insert text
 * at Position so the same loop scans the inserted text next. Diagnostics go through SetLabel and
 * highlighting through CurrentState.Triggers, using blocks made by CurrentState.Store, which also
 * records each inserted region with its origin. ScanVariable and ValidateStateName classify
 * identifiers, with rules that depend on the AllowEnhancedCode preference.
 */
namespace App
{
    using System;
    using System.IO;

    internal partial class BasicParser : Language
    {
        /// <summary>
        /// Reads an identifier at Position, classifies it, and highlights it or labels an error. It
        /// returns None when nothing is read or the text is rejected, Warning for a name in
        /// BindingsByName, Failure for a state set reference of the form S.S.n, and Success for a
        /// plain variable. allowStateSet affects only the S.S. form.
        /// </summary>
        private ResultKind ScanVariable(out string name, bool allowStateSet)
        {
            int start = Position;
            bool found = TryReadIdentifier(out name);
            // Derived from the identifier just read, so nameStart is where the name began; every
            // label and highlight below uses it.
            int nameStart = Position - name.Length;
            if (!found)
            {
                return ResultKind.None;
            }
            // Single letters are never treated as keywords, so a variable such as A cannot clash
            // with one; longer names are compared lowercased.
            if (name.Length > 1 && KeyDescriptions.ContainsValue(name.ToLower()))
            {
                SetLabel(nameStart, Position, "Command keyword \"" + name + "\" was found in a location where a variable was expected");
                return ResultKind.None;
            }
            // Known bindings are highlighted as system variables with their registry description,
            // and this check runs before any state-name check.
            if (BindingsByName.ContainsKey(name))
            {
                CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(nameStart, Position), HighlightKind.SystemVariable, BindingRegistry.Describe(BindingsByName[name]));
                return ResultKind.Warning;
            }
            if (char.ToUpper(name[0]) == 'S')
            {
                // A lone S followed by ".S." (matched case-insensitively) starts a state set
                // reference; the ".S." is consumed before allowStateSet is checked.
                if (name.Length == 1 && TryConsume(".S."))
                {
                    int number = -1;
                    int numberStart = Position;
                    if (!allowStateSet)
                    {
                        return ResultKind.None;
                    }
                    // Example: "S.S.3" reads 3, builds the name "S.S.3" and highlights from the S
                    // through the number.
                    if (TryReadSignedInteger(out number))
                    {
                        if (number < 0)
                        {
                            SetLabel(numberStart, Position, "State set number can't be negative");
                            return ResultKind.None;
                        }
                        name = "S.S." + number.ToString();
                        CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(nameStart, Position), HighlightKind.Variable, "Variable \"" + name.ToUpper() + "\"");
                        return ResultKind.Failure;
                    }
                    SetLabel(nameStart, Position, "State set special identifier must be followed by a state set number");
                    return ResultKind.None;
                }
                int stateNumber;
                // A name like S12 splits into S plus an integer and is refused as a variable;
                // Position is rewound to start so the caller can rescan the text as something
                // else.
                if (int.TryParse(name.Substring(1), out stateNumber))
                {
                    SetLabel(nameStart, Position, "Arithmetic expression cannot be a state name");
                    Position = start;
                    return ResultKind.None;
                }
            }
            // Without enhanced code, a multi-letter name gets an error label but is still
            // highlighted and returned as Success, so scanning continues.
            if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode) && name.Length > 1)
            {
                SetLabel(nameStart, Position, "Unrecognized text \"" + name + "\".  A variable name A-Z was expected here.");
            }
            CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(nameStart, Position), HighlightKind.Variable, "Variable \"" + name.ToUpper() + "\"");
            return ResultKind.Success;
        }

        /// <summary>
        /// Compares seq with the text at Position, ignoring case, without moving Position. An empty
        /// seq does not match, and neither does one that runs past the end of SelectedKey;
        /// "library" matches "LIBRARY" but not "LIB" at the end of the text.
        /// </summary>
        private bool MatchesAt(string seq)
        {
            int indexActual = Position;
            int indexSeq = 0;
            if (seq.Length == 0)
            {
                return false;
            }
            while (indexSeq < seq.Length)
            {
                if (indexActual >= SelectedKey.Length)
                {
                    return false;
                }
                if (char.ToUpper(SelectedKey[indexActual]) != char.ToUpper(seq[indexSeq]))
                {
                    return false;
                }
                indexSeq++;
                indexActual++;
            }
            return true;
        }
        /// <summary>
        /// Position moves past seq only on a match, so a failed attempt leaves the cursor in place
        /// for the next alternative.
        /// </summary>
        private bool TryConsume(string seq)
        {
            if (MatchesAt(seq))
            {
                Position += seq.Length;
                return true;
            }
            return false;
        }
        /// <summary>
        /// The whitespace skip stays in effect even when the token does not match, so later
        /// alternatives start at the first non-space character.
        /// </summary>
        private bool TryConsumeToken(string tok)
        {
            SkipWhitespace();
            if (Position >= SelectedKey.Length)
            {
                return false;
            }
            return TryConsume(tok);
        }

        /// <summary>
        /// Scans SelectedKey from the start and acts only on LIBRARY, DEFINEMACRO and %name%
        /// directives, skipping every other line. Library and macro text is inserted at Position,
        /// so the same loop then scans it, and a library can pull in further libraries or define
        /// macros. Returns false if CurrentState becomes dirty during the pass or if a library or
        /// DEFINEMACRO error was labelled; %name% errors are labelled but leave the result
        /// unchanged.
        /// </summary>
        private bool ParseDirectives(IFileLoader fileLoader)
        {
            bool errorDetected = false;
            // Resets the cursor, error position and line count so the pass can run again over
            // fresh text.
            Position = 0;
            CurrentState.Timers.ErrorPosition = 0;
            lineCount = 0;

            while (Position < SelectedKey.Length)
            {
                // Stops early when the state is marked dirty, so no further text is inserted and
                // the caller gets false.
                if (CurrentState.Dirty)
                {
                    return false;
                }
                SkipWhitespaceTracked(false);
                int directiveStart = Position;

                string token;
                if (TryConsume("library"))
                {
                    SkipWhitespaceTracked(false);
                    int libraryNameStart = Position;
                    string filename;
                    if (!TryReadLibraryName(out filename))
                    {
                        CurrentState.SetLabel(CurrentState.Store.CreateBlock(libraryNameStart, Position), "LIBRARY keyword must be followed by library filename ending in \".LIB\"");
                        errorDetected = true;
                    }
                    else
                    {
                        string libText = "";
                        try
                        {
                            // Relative library names are resolved against baseDirectory;
                            // Path.Combine keeps an absolute filename as given.
                            filename = Path.Combine(baseDirectory, filename);
                            if (fileLoader != null)
                            {
                                string errorText = "";
                                libText = fileLoader.RetrieveFileFromCache(filename, out errorText);
                                // A loader error labels the filename and jumps to the next loop
                                // iteration, so nothing is inserted for that file.
                                if (errorText.Length > 0)
                                {
                                    CurrentState.SetLabel(CurrentState.Store.CreateBlock(libraryNameStart, Position), "Error: \"" + errorText + "\" while attempting to read library file \"" + filename + "\"");
                                    errorDetected = true;
                                    continue;
                                }
                                PendingKeys.Add(filename);
                            }
                            else
                            {
                                // File text is wrapped in newlines so its first and last lines
                                // stay apart from the directive text around it, and CRLF is folded
                                // to LF so line handling sees one kind of line ending.
                                libText = "\n" + File.ReadAllText(filename) + "\n";
                                libText = libText.Replace("\r\n", "\n");
                                if (!PendingKeys.Contains(filename))
                                {   // add file to list of files referenced by Cdef
                                    PendingKeys.Add(filename);
                                }
                            }
                            // Inserting at Position puts the library text right after the
                            // directive, and the region record ties that span to its filename for
                            // later location lookups.
                            SelectedKey = SelectedKey.Insert(Position, libText);
                            CurrentState.Store.AddRegion(Position, libText.Length, filename);
                            CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(directiveStart, Position), HighlightKind.Library, "Specifies file containing macro definitions");
                        }
                        catch (Exception ex)
                        {
                            // Any failure while resolving, reading or inserting is labelled on the
                            // filename instead of ending the pass.
                            CurrentState.SetLabel(CurrentState.Store.CreateBlock(libraryNameStart, Position), "Error: \"" + ex.Message + "\" while attempting to read library file \"" + filename + "\"");
                            errorDetected = true;
                        }
                    }
                }
                else if (TryConsumeToken("DefineMacro"))
                {
                    SkipWhitespaceTracked(false);
                    int macroNameStart = Position;

                    if (!TryReadIdentifier(out token))
                    {
                        CurrentState.SetLabel(directiveStart, Position, "DEFINEMACRO keyword must be followed by identifier.");
                        errorDetected = true;
                    }
                    else
                    {
                        // Saved before "=" and "{" are consumed, so only the name is highlighted.
                        int macroNameEnd = Position;
                        if (!TryConsumeToken("="))
                        {
                            CurrentState.SetLabel(directiveStart, Position, "DEFINEMACRO identifier must be followed by \"=\" sign.");
                            errorDetected = true;
                        }
                        else if (!TryConsumeToken("{"))
                        {
                            CurrentState.SetLabel(directiveStart, Position, "DEFINEMACRO identifier must be followd by definition within curly braces: { and }");
                            errorDetected = true;
                        }
                        else
                        {
                            int bodyStart = Position;
                            string definition;
                            // Reads across lines up to the first '}', so a body cannot itself
                            // contain '}'. ReadUntil upper-cases the body unless variables are
                            // case-sensitive.
                            if (!ReadUntil('}', out definition, true))
                            {
                                CurrentState.SetLabel(directiveStart, Position, "DEFINEMACRO identifier must be followd by definition within curly braces: { and }");
                                errorDetected = true;
                            }
                            else if (macroDefinitions.ContainsKey(token))
                            {
                                // A name can be defined only once; a repeated DEFINEMACRO is
                                // labelled and the first definition is kept.
                                CurrentState.SetLabel(directiveStart, Position, "Macro name \"" + token + "\" already exists");
                                errorDetected = true;
                            }
                            else
                            {
                                // The location of the body's first character supplies the name and
                                // column stored with the definition, which expansion later hands
                                // to AddMacroRegion.
                                SourceLocation bodyLocation = CurrentState.Store.LocationAt(bodyStart);
                                macroDefinitions.Add(token, new MacroDefinition(definition, bodyLocation.Name, bodyLocation.Column));
                                CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(macroNameStart, macroNameEnd), HighlightKind.MacroName, "Macro name \"" + token + "\"");
                            }
                        }
                    }

                }
                else if (TryConsumeToken("%"))
                { // read macro expansion b/w % signs
                    // TryConsumeToken skipped the whitespace and consumed the '%', so Position - 1
                    // is the opening percent sign.
                    directiveStart = Position - 1;
                    // The name is read up to the closing '%' and is upper-cased by ReadUntil
                    // unless variables are case-sensitive.
                    if (!ReadUntil('%', out token, true))
                    {
                        CurrentState.SetLabel(directiveStart, Position, "% must be followed by macro name and closing %");
                    }
                    if (!macroDefinitions.ContainsKey(token))
                    {
                        // ErrorPosition records where the undefined reference began; errorDetected
                        // is not set.
                        CurrentState.Timers.ErrorPosition = directiveStart;
                        CurrentState.SetLabel(directiveStart, Position, "Macro \"" + token + "\" was not previously defined.  It must be defined using DEFINEMACRO.");
                    }
                    else
                    {
                        MacroDefinition md = macroDefinitions[token];
                        // The definition goes right after the closing '%', leaving the %name% text
                        // in place, and the loop then scans the inserted text; the region is
                        // tagged with the origin stored in the definition.
                        SelectedKey = SelectedKey.Insert(Position, md.Text);
                        CurrentState.Store.AddMacroRegion(Position, md.Text.Length, md.Kind, md.Position, 0);
                        CurrentState.Triggers.SetTokenAttributes(CurrentState.Store.CreateBlock(directiveStart, Position), HighlightKind.MacroExpansion, "Macro - this text will be replaced by macro definition from file \"" + md.Kind + "\"", md);
                        // md is a MacroDefinition object containing the definition of the macro
                    }
                }
                else
                { // if not one of the 3 special cases skip over the text, so we don't accidentally get caught up analyzing words within labels as if they were syntax
                    SkipLine();
                }
            }

            return !errorDetected;
        }

        /// <summary>
        /// Reads from Position up to the next occurrence of terminator, keeps the case as it is,
        /// and moves Position just past the terminator. At the end of the text, or when the
        /// terminator never appears, it returns false with an empty token. Example: at "AB--&gt;X"
        /// with "--&gt;", the token is "AB" and Position lands on X.
        /// </summary>
        private bool ReadUntil(string terminator, out string token)
        {
            if (Position >= SelectedKey.Length)
            {
                token = "";
                return false;
            }
            int posEnd = SelectedKey.IndexOf(terminator, Position);
            if (posEnd < 0)
            {   // Terminator not found
                token = "";
                return false;
            }
            token = SelectedKey.Substring(Position, posEnd - Position);
            Position = posEnd + terminator.Length;
            return true;
        }

        /// <summary>
        /// Reads up to the next terminator character and moves Position just past it. With multiLine
        /// false the search stops at the next newline. If the text at Position is a newline or no
        /// newline follows, the search runs to the end of the text.
        /// </summary>
        private bool ReadUntil(char terminator, out string token, bool multiLine = true)
        {
            int posEnd;
            if (multiLine)
            {
                posEnd = SelectedKey.IndexOf(terminator, Position);
            }
            else
            {
                // With multiLine false, a newline after Position limits the search to the rest of
                // the current line. For "AB%\nC%" the first '%' is found; for "AB\nC%" nothing is
                // found.
                int posEoln = SelectedKey.IndexOf('\n', Position);
                if (posEoln > Position)
                {
                    posEnd = SelectedKey.IndexOf(terminator, Position, posEoln - Position);
                }
                else
                {
                    posEnd = SelectedKey.IndexOf(terminator, Position);
                }
            }
            if (posEnd < 0)
            {   // Identifier not found
                token = "";
                return false;
            }
            token = SelectedKey.Substring(Position, posEnd - Position);
            // Only the single terminator character is skipped, so the next read starts right after
            // it.
            Position = posEnd + 1;
            if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.CaseSensitiveVariables))
            {  // force variables to upper-case when case sensitivity disabled
                token = token.ToUpper();
            }

            return true;
        }

        // statements end at a new line, ':' or ';' (consumed), or before '\' or "--->"
        private bool ReadStatement(out string token)
        {
            // charPos is the separator's index and i the index just after it, and the choice
            // between them decides whether the separator is consumed. Example: "A=1:B" gives "A=1"
            // with Position on B, and "A=1\X" gives "A=1" with Position left on the backslash.
            int i = Position;
            while (i < SelectedKey.Length)
            {
                int charPos = i;
                char ch = SelectedKey[i++];
                switch (ch)
                {
                    case '\n':
                    case ':':
                    case ';':
                        token = SelectedKey.Substring(Position, charPos - Position);
                        Position = i;
                        return true;
                    case '\\':
                        token = SelectedKey.Substring(Position, charPos - Position);
                        Position = charPos;
                        return true;
                    case '-':
                        // A single '-' is ordinary text; only the full "--->" arrow ends the
                        // statement, and it stays unconsumed.
                        if (SelectedKey.Substring(charPos).StartsWith("--->"))
                        {
                            token = SelectedKey.Substring(Position, charPos - Position);
                            Position = charPos;
                            return true;
                        }
                        break;
                }
            }
            // Text that runs out without a separator moves Position to the end and returns the
            // remaining characters as the token.
            token = "";
            if (i == SelectedKey.Length)
            {
                token = SelectedKey.Substring(Position, i - Position);
                Position = i;
            }
            // Every path returns true; when Position is already at the end, the token is empty.
            return true;
        }

        /// <summary>
        /// Any identifier already in KeyCodesByName is accepted. Without enhanced code, a new name
        /// must be S followed by one or more digits: S12 passes, while S and S1a fail. With
        /// enhanced code, it only has to start with '_' or S. Each failure labels location and
        /// returns false.
        /// </summary>
        public bool ValidateStateName(string identifier, SourceLocation location)
        {
            if (!KeyCodesByName.ContainsKey(identifier))
            { // check for new state
                if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode))
                {
                    if (char.ToUpper(identifier[0]) != 'S')
                    {
                        CurrentState.SetLabel(location, "State name must start with letter 'S'");
                        return false;
                    }
                    if (identifier.Length <= 1)
                    {
                        CurrentState.SetLabel(location, "State name is missing number after 'S'");
                        return false;
                    }
                    // Every character after the S is checked, so S1a is rejected when the loop
                    // reaches 'a'.
                    for (int i = 1; i < identifier.Length; ++i)
                    {
                        if (!Char.IsDigit(identifier[i]))
                        {
                            CurrentState.SetLabel(location, "State name must be letter 'S' + number, or special state such as StopAbort, or StopAbortFlush");
                            return false;
                        }
                    }
                }
                else
                {
                    // The new state must either start with underscore or be State Set name so we can't parse state here
                    char first = identifier[0];
                    // Only the first character is checked here, so underscore and S names of any
                    // length pass.
                    if (first != '_' && char.ToUpper(first) != 'S')
                    {
                        CurrentState.SetLabel(location, "State name must either begin with underscore, or consist of letter S followed by state number");
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
