/*
 * Turns statement text in SelectedKey, starting at Position, into a flat sequence of Statement
 * objects pushed onto StatementQueue. For each statement it adds highlight and description entries
 * to ParseContext.DiagnosticLog and reports errors. A keyword found ahead of Position picks a
 * switch case that parses its arguments and pushes the statement. IF and WITHPI push THEN/ELSE
 * marker statements and call ParseStatements again with depth + 1 for each output section, so
 * nested sections appear inline in the same queue. A ---> transition pushes its destination and
 * ends the current call, which is how a nested section hands control back to the IF or WITHPI that
 * opened it. Position, lineCount and ParseContext.ParseState are shared across all these calls.
 */
using System;
using System.Collections.Generic;

namespace App
{
	internal partial class BasicParser : Language
	{
		/// <summary>
		/// Parses statements until input ends, a ---&gt; transition is read, or (when
		/// needOutputSection is true) a closing ']' ends a bracketed IF output section. depth is
		/// the nesting depth stamped on THEN/ELSE markers. Returns false only when a stop is
		/// requested, a bracketed IF lacks its transition, or a bracketed section ends without ']'.
		/// </summary>
		public bool ParseStatements(int depth, bool needOutputSection)
		{
			// TryParse takes errorText by ref, so it must be definitely assigned before the loop;
			// the same variable collects error text from every argument parser in every iteration.
			string errorText = "";
			// Running out of input leaves the loop and returns true whatever needOutputSection is,
			// so every false result comes from a return inside the loop.
			while (Position < SelectedKey.Length)
			{
				// Checked before every statement. When a nested call returns false here, its IF
				// caller reports an error first, and then its own loop also stops at this check.
				if (ParseContext.StopRequested)
				{
					return false;
				}

				SkipWhitespace();

				// Taken after the leading whitespace, so the statement's location, highlight and
				// error spans start at the keyword itself.
				int instructionStart = Position;
				int argumentCount = 0;

				// Reset for each statement and read again after the switch. If it is false by
				// then, the rest of the statement is skipped instead of expecting a terminator.
				ParseContext.ParseState.StatementValid = true;

				Keyword found;
				bool parseTransition = false;
				string rest;
				// On a match Position has moved past the keyword, so the range from
				// instructionStart to Position is the keyword span logged as a Command highlight.
				if (TryFindFirstMatchingKeyAhead<Keyword>(Language.KeyDescriptions, out found))
				{
					string keywordText = Language.KeyDescriptions[found].ToUpper();
					ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.FromRange(instructionStart, Position), HighlightKind.Command, keywordText.ToUpper() + " " + Language.KeyLimitsTable[found]);
					SourceLocation location = ParseContext.PositionFactory.FromRange(instructionStart, Position);
					// A null location is used for markers that have no source text of their own,
					// such as the ELSE index argument and the WITHPI THEN/ELSE markers.
					SourceLocation noLocation = null;

					List<Expression> listOfVars = new List<Expression>();
					Expression newvar, value;
					switch (found)
					{
						case Keyword.AlertOn:
						case Keyword.AlertOff:
						{
							StatementQueue.Push(new Statement(found, ParseContext.PositionFactory.GetLocation(instructionStart, keywordText.Length)));
							break;
						}

						// Parses a comma-separated variable list. A failure after a comma keeps
						// the earlier arguments, so "X, Y," reports the missing argument and still
						// pushes a statement with X and Y.
						case Keyword.Add2:
						case Keyword.Sub:
						{
							do
							{
								if (!TryParseVariable(out newvar, null))
								{
									if (argumentCount == 0)
									{
										ParseContext.ReportError(location, keywordText + " command must have at least one argument");
										break;
									}
									ParseContext.ReportError(location, keywordText + " command is missing argument after comma");
									break;
								}
								listOfVars.Add(newvar);
								argumentCount++;
							}
							while (TryConsumeToken(","));

							// argumentCount counts parsed arguments; with none the error is already
							// reported and nothing is queued.
							if (argumentCount <= 0)
							{
								break;
							}
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.GetLocation(instructionStart, Position - instructionStart)));
							break;
						}

						// Needs exactly two arithmetic arguments separated by a comma. Any failure
						// reports an error and pushes nothing, and on success the argument order
						// is first, then second.
						case Keyword.Clear2:
						{
							if (!TryParseArithmetic(out newvar, out errorText, true))
							{
								ParseContext.ReportError(instructionStart, Position, "Error parsing first argument of CLEAR command: " + errorText);
								break;
							}
							if (!TryConsumeToken(","))
							{
								ParseContext.ReportError(instructionStart, Position, "CLEAR command lacks comma after first argument");
								break;
							}
							if (!TryParseArithmetic(out value, out errorText, true))
							{
								ParseContext.ReportError(instructionStart, Position, "Error parsing second argument of CLEAR command: " + errorText);
								break;
							}
							listOfVars.Add(newvar);
							listOfVars.Add(value);
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.GetLocation(instructionStart, Position - instructionStart)));
							break;
						}

						// Only sets a flag; the destination name is read after the switch. Inside
						// a bracketed section the arrow is reported as misplaced, but it is still
						// processed.
						case Keyword.Transition:
						{
							if (needOutputSection)
							{
								ReportError(instructionStart, Position, "---> command for IF syntax \"C\" must occur after closing bracket");
							}
							parseTransition = true;
							break;
						}

						// The IF arguments are the depth expression, then the condition when it
						// parsed, then (added later) the ELSE index. A bad condition skips ahead
						// to '[', '@' or a line end so the output sections can still be found.
						case Keyword.If:
						{
							if (!TryParse(out newvar, ref errorText, true))
							{
								ReportError(instructionStart, Position, "Missing or mal-formed boolean expression after IF keyword: " + errorText);
								SkipUntilAny(new char[] { '[', '@', '\r', '\n' }, false);
							}
							listOfVars.Add(new Expression(depth, ParseContext.PositionFactory.GetLocation(Position)));
							if (newvar != null)
							{
								listOfVars.Add(newvar);
							}
							Statement ifStatement = new Statement(found, listOfVars, ParseContext.PositionFactory.GetLocation(instructionStart, Position - instructionStart));
							// Pushed before its branches, and kept in ifStatement so that the ELSE
							// index can be appended to it once that position is known.
							StatementQueue.Push(ifStatement);

							// "[@" starts a label clause, which is read and thrown away before the
							// @label: sections below. '[' followed by anything else starts a
							// bracketed output section that ends at ']' and must then be followed
							// by --->.
							if (TryConsumeToken("["))
							{
								if (TryConsumeToken("@"))
								{
									ReadUntil(']', out rest, true);
								}
								else
								{
									int argumentStart = Position;
									StatementQueue.Push(new Statement(Keyword.Then, new Expression(depth, ParseContext.PositionFactory.GetLocation(Position)), ParseContext.PositionFactory.FromRange(argumentStart, Position)));
									// With needOutputSection true, the nested call returns true at
									// ']'. It returns false when a stop is requested or a
									// statement there lacks both ';' and ']'.
									if (!ParseStatements(depth + 1, true))
									{
										ReportError(argumentStart, Position, "IF statement's OUTPUT section doesn't exist, or doesn't end with required closing bracket ']'");
									}
									SkipWhitespace();

									int transitionStart = Position;
									if (!TryConsumeToken(Language.KeyDescriptions[Keyword.Transition]))
									{
										ReportError(transitionStart, Position, "IF statement lacks ---> transition statement");
										return false;
									}
									// Switching found to Transition and breaking out of the switch
									// routes the arrow through the shared transition code after
									// it. That code pushes a Transition statement with the
									// destination and returns.
									found = Keyword.Transition;
									parseTransition = true;
									break;
								}
							}
							else
							if (!ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode))
							{
								ReportError(Position, Position, "IF statements needs [@label1, @label2] here.  Clause is either missing or misplaced.");
							}

							if (!TryConsumeToken("@"))
							{
								ReportError(Position, Position, "IF command needs OUTPUT section here starting with @label:");
								break;
							}
							// The label text up to ':' is discarded, and the section's statements
							// are parsed at depth + 1 until their own --->.
							ReadUntil(":", out rest);
							int outputStart = Position;
							StatementQueue.Push(new Statement(Keyword.Then, new Expression(depth, ParseContext.PositionFactory.GetLocation(Position)), ParseContext.PositionFactory.FromRange(outputStart, Position)));
							if (!ParseStatements(depth + 1, false))
							{
								ReportError(outputStart, Position, "IF statement's OUTPUT section doesn't exist, or doesn't end with required --->");
							}
							// With no second '@', the IF has one output section. Returning true
							// ends the current statement list here, because that section has
							// already ended with its transition.
							if (!TryConsumeToken("@"))
							{
								return true;
							}
							ReadUntil(":", out rest);
							// The value NextIndex gives just before the ELSE marker is pushed on
							// the next lines, appended as the IF's last argument so the IF refers
							// to where its ELSE section begins.
							ifStatement.AddArgument(new Expression((decimal)StatementQueue.NextIndex(), noLocation));
							int elseStart = Position;
							StatementQueue.Push(new Statement(Keyword.Else, new Expression(depth, noLocation), ParseContext.PositionFactory.FromRange(elseStart, Position)));
							if (!ParseStatements(depth + 1, false))
							{
								ReportError(elseStart, Position, "IF statement needs second OUTPUT section here, which must end with '--->' command");
							}
							return true;
						}

						// Form is "variable = array". A failed target gets a "dummyVar"
						// placeholder so the argument layout stays the same and parsing goes on.
						// These statements are located at a single point at Position, not at a
						// range.
						case Keyword.ListNext:
						case Keyword.List2:
						case Keyword.RandomWithoutReplacement:
						case Keyword.RandomWithReplacement:
						{
							if (!TryParseVariable(out newvar, null))
							{
								ParseContext.ReportError(location, keywordText + " command must be followed by variable to assign result to");
								SkipUntilAny(new char[] { '=', ',', ';', '\r', '\n' }, false);
								newvar = new Expression("dummyVar", ParseContext.PositionFactory.GetLocation(Position));
							}
							listOfVars.Add(newvar);
							if (!TryConsumeToken("="))
							{
								ReportError(keywordText + " expected equals sign after variable name here");
							}
							// List2 is folded into ListNext, so both queue the same kind, while
							// keywordText still shows the name that was written in error messages.
							if (found == Keyword.List2)
							{
								found = Keyword.ListNext;
							}
							if (found == Keyword.ListNext)
							{
								if (TryParseVariable(out value, null))
								{
									if (!value.IsSequence())
									{
										ReportError(keywordText + " command requires array variable here");
									}
									listOfVars.Add(value);
									StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.GetLocation(Position)));
									break;
								}
								ReportError(keywordText + " command requires array variable here");
								break;
							}
							// The random-selection forms accept only a value for which IsString()
							// holds; anything else is reported as carrying a subscript.
							if (TryParseVariable(out value, null))
							{
								if (!value.IsString())
								{
									ReportError("Array name \"" + value.GetName() + "\" used in " + keywordText + " command must not contain subscript");
								}
								listOfVars.Add(value);
								StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.GetLocation(Position)));
								break;
							}
							ReportError(keywordText + " expected array variable name here");
							break;
						}

						// Takes one arithmetic expression and uses the single-expression Statement
						// constructor.
						case Keyword.KPulse:
						case Keyword.ZPulse:
						{
							if (TryParseArithmetic(out newvar, out errorText, true))
							{
								StatementQueue.Push(new Statement(found, newvar, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
								break;
							}
							ReportError(Language.KeyDescriptions[found] + " lack valid numerical expression: " + errorText);
							break;
						}

						// Parses "= expression" and skips an optional "[@...]" clause. Then come
						// two @label: sections, THEN and ELSE, each parsed at depth + 1 until its
						// own --->. A failed expression skips ahead but still pushes the WITHPI
						// statement, with no argument.
						case Keyword.WithPi:
						{
							if (!TryConsumeToken("="))
							{
								ReportError("WITHPI must be followed by '='");
							}
							if (!TryParseArithmetic(out newvar, out errorText, true))
							{
								ReportError("\"WITHPI =\" must be followed by an arithmetic expression evaluating to 0-10000");
								SkipUntilAny(new char[] { '[', '@', '\r', '\n' }, false);
							}
							if (newvar != null)
							{
								listOfVars.Add(newvar);
							}
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.FromRange(instructionStart, Position)));

							if (TryConsumeToken("[@"))
							{
								ReadUntil(']', out rest, true);
							}

							int resultStart = Position;
							if (!TryConsumeToken("@"))
							{
								// Without a THEN section the code breaks out of the switch and
								// falls to the terminator check below, since parseTransition is
								// still false.
								ReportError("expected THEN clause for WITHPI statement");
								break;
							}
							ReadUntil(":", out rest);
							StatementQueue.Push(new Statement(Keyword.Then, new Expression(depth, noLocation), ParseContext.PositionFactory.FromRange(resultStart, Position)));
							if (!ParseStatements(depth + 1, false))
							{
								ReportError("WITHPI statement's THEN clause doesn't exist, or doesn't end with required --->");
							}

							int elseStart = Position;
							if (!TryConsumeToken("@"))
							{
								ReportError("WITHPI statement lacks ELSE clause");
								// A missing ELSE is reported, yet the call still returns true,
								// because the THEN section has already consumed its transition.
								return true;
							}
							ReadUntil(":", out rest);
							StatementQueue.Push(new Statement(Keyword.Else, new Expression(depth, noLocation), ParseContext.PositionFactory.FromRange(elseStart, Position)));
							if (!ParseStatements(depth + 1, false))
							{
								ReportError("WITHPI statement's ELSE clause doesn't exist, or doesn't end with required --->");
							}
							return true;
						}

						// Comma-separated output numbers. The loop also ends when a stop is
						// requested, and expressions parsed before a failure are still queued.
						case Keyword.On:
						case Keyword.Off:
						{
							do
							{
								if (ParseContext.StopRequested || !TryParseArithmetic(out newvar, out errorText, true))
								{
									break;
								}
								listOfVars.Add(newvar);
							}
							while (TryConsumeToken(","));

							if (listOfVars.Count == 0)
							{
								ReportError(Language.KeyDescriptions[found].ToUpper() + " command not followed by output numbers");
								break;
							}
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
							break;
						}

						// Arguments are stored as variable, value pairs, so the list always has an
						// even length. A missing '=' is only reported and the value is still
						// parsed, but a failed value drops that pair and ends the list.
						case Keyword.Set:
						{
							do
							{
								if (!TryParseVariable(out newvar, null))
								{
									break;
								}
								if (!TryConsumeToken("="))
								{
									ReportError("SET statement, variable " + newvar.ToString() + " needs to be followed by '='");
								}
								if (!TryParseArithmetic(out value, out errorText, true))
								{
									ReportError("SET statement, variable " + newvar.ToString() + " is lacking valid assignment expression: " + errorText);
									break;
								}
								listOfVars.Add(newvar);
								listOfVars.Add(value);
							}
							while (TryConsumeToken(","));

							if (listOfVars.Count == 0)
							{
								ParseContext.ReportError(location, "SET statement was not followed by any variable assignments");
								break;
							}
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
							break;
						}

						// Each group is location, text, value. The two numeric parts alternate in
						// listOfVars and the text goes into otherStrings, so "SHOW 1, Trials, T"
						// gives listOfVars [1, T] and otherStrings ["Trials"]. The statement is
						// pushed even when an error ended the loop early.
						case Keyword.Show2:
						{
							List<string> otherStrings = new List<string>();
							do
							{
								if (!TryParseArithmetic(out newvar, out errorText, true))
								{
									if (argumentCount != 0)
									{
										break;
									}
									ReportError("Expected location expression for SHOW command: " + errorText);
									break;
								}
								listOfVars.Add(newvar);
								if (!TryConsumeToken(","))
								{
									ReportError("SHOW statement: expected comma after location expression and before text display string");
									break;
								}
								SkipWhitespace();
								string ts;
								if (!TryReadValueText(out ts))
								{
									ReportError("SHOW statement lacks text string to display");
									break;
								}
								otherStrings.Add(ts);
								if (!TryConsumeToken(","))
								{
									ReportError("SHOW statement lacks comma after text display string and before numeric display value");
									break;
								}
								SkipWhitespace();
								Expression displayValue;
								if (!TryParseArithmetic(out displayValue, out errorText, true))
								{
									ReportError("SHOW statement lacks valid display value: " + errorText);
									break;
								}
								listOfVars.Add(displayValue);
							}
							while (TryConsumeToken(","));

							StatementQueue.Push(new Statement(Keyword.Show2, otherStrings, listOfVars, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
							break;
						}

						// Other keywords are classified by KeyLimitsTable. Their arguments are
						// matched against the keyword's pattern from GetSourceText, and
						// MatchPattern fills listOfVars. Every path here uses continue, which
						// skips the terminator check after the switch.
						default:
						{
							CommandCategory category = Language.KeyLimitsTable.GetKind(found);
							if (category == CommandCategory.Preamble)
							{
								ReportError(Language.KeyDescriptions[found] + " is only allowed during preamble, not as regular command.");
								continue;
							}
							if (category == CommandCategory.Finished && !ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode))
							{
								ReportError(Language.KeyDescriptions[found] + " is an extended command - these have not been enabled in program options.");
								continue;
							}
							string argumentPattern = Language.KeyLimitsTable.GetSourceText(found);
							if (!MatchPattern(keywordText, argumentPattern, ref listOfVars))
							{
								continue;
							}
							StatementQueue.Push(new Statement(found, listOfVars, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
							continue;
						}
					}//end of switch

					// Reached only for a transition. An identifier that fails ValidateStateName
					// ends the call without pushing anything.
					if (parseTransition)
					{
						SkipBlanks(ref Position);
						int statementNameStart = Position;
						SkipWhitespace();
						int nameStart = Position;
						// Captured after the whitespace before the name, so only line breaks after
						// the name count in the same-line check below.
						int previousLineCount = lineCount;
						string stateName;
						if (TryReadIdentifier(out stateName))
						{
							if (!ValidateStateName(stateName, ParseContext.PositionFactory.FromRange(nameStart, Position)))
							{
								return true;
							}
							// Names found in KeyCodesByName are special destinations described by
							// their flag. A flag not listed below gets an empty description, and
							// any other name is shown as a jump to that state.
							if (Language.KeyCodesByName.ContainsKey(stateName))
							{
								string description = "";
								Flag flag = Language.KeyCodesByName[stateName];
								switch (flag)
								{
									case Flag.StopAbort:
										description = "Stop program, data remains in memory";
										break;
									case Flag.StopAbortFlush:
										description = "Stop program, save data";
										break;
									case Flag.StopKill:
										description = "Stop program, wipe memory clean (all data will be lost)";
										break;
									case Flag.Sx:
										description = "Remain in the current state";
										break;
								}
								ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.FromRange(nameStart, Position), HighlightKind.Destination, description);
							}
							else
							{
								ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.FromRange(nameStart, Position), HighlightKind.Destination, "Jump to state " + stateName);
							}
							StatementQueue.Push(new Statement(found, stateName, ParseContext.PositionFactory.FromRange(instructionStart, Position)));
						}
						else
						{
							ReportError(instructionStart, statementNameStart, "---> must be followed by statement name");
						}

						SkipWhitespace();
						// An unchanged lineCount after the skip means the next statement starts on
						// the same line as the transition.
						if (lineCount == previousLineCount && Position < SelectedKey.Length)
						{
							ReportError(Position, Position + 1, "TRANS will complain if new statements begin on same line as previous. Adding a newline here will probably prevent TRANS from complaining.");
						}
						// A semicolon after the destination is consumed so it is not read as an
						// empty statement, and it is reported as unnecessary.
						if (Position < SelectedKey.Length && SelectedKey[Position] == ';')
						{
							Position++;
							ReportError(instructionStart, Position, "Semicolon after ---> is not necessary");
						}
						// A transition always ends the current statement list with true, which
						// returns control from a nested output section to its IF or WITHPI.
						return true;
					}
				}
				else
				if (TryConsumeToken("~"))
				{
					if (!NeverMatches())
					{
						ReadUntil("~", out rest);
						ParseContext.DiagnosticLog.Add(ParseContext.PositionFactory.FromRange(instructionStart, Position), HighlightKind.Comment, "");
					}
				}
				else
				{
					// Text between '%' signs is skipped after its location is marked in the queue,
					// and no statement is pushed for it.
					if (TryConsumeToken("%"))
					{
						StatementQueue.MarkLocation(ParseContext.PositionFactory.GetLocation(Position));
						ReadUntil("%", out rest);
						continue;
					}
					if (TryConsumeToken(";"))
					{
						continue;
					}
					// ']' ends the list only in a bracketed IF section. Anywhere else it is
					// treated as unrecognized text.
					if (needOutputSection && TryConsumeToken("]"))
					{
						return true;
					}
					// Unrecognized text is marked in the queue, read up to the end of the
					// statement, and reported with its content quoted.
					StatementQueue.MarkLocation(ParseContext.PositionFactory.GetLocation(Position));
					ReadStatement(out rest);
					ReportError("Unrecognized instruction \"" + rest + "\"");
					continue;
				}

				ParseContext.ParseState.StatementEnd = Position;
				if (ParseContext.ParseState.StatementValid)
				{
					// When ';' is missing, a bracketed section accepts ']' as the end and returns
					// false for anything else. Elsewhere, a following ---> is allowed without ';'
					// and is left for the next iteration to read as a Transition keyword.
					if (!TryConsumeToken(";"))
					{
						SkipWhitespace();
						if (needOutputSection)
						{
							if (TryConsumeToken("]"))
								return true;

							return false;
						}
						if (!MatchesAt("--->"))
						{
							ReportError("Expected ; or ---> after instruction.");
						}
					}
				}
				else
				{
					// After an invalid statement its remaining text is read and discarded, so the
					// next iteration starts at a fresh statement.
					string skipped;
					ReadStatement(out skipped);
				}
			}//end of while
			return true;
		}
	}
}
