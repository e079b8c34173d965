using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Media;
namespace App {
	internal partial class BasicParser : Language {

		private bool CompileStateTable(IFileLoader loader) {
			string errorText = ""; // Forward declaration

			// Directives are read in a first pass over the whole text. Position and the line count
			// are then reset so the main pass starts again from the top.
			Position = 0;
			lastPosition = 0; // reset line offset
			statementStart = 0; // reset word offset
			lineCount = 1; // reset line number
			ParseDirectives(loader);
			Position = 0;
			lineCount = 0;

			if (!ParsePreamble()) return false;

			// reset
			CurrentState.State.TokenStart = Position;

			// Starts at 1 and is increased before use, so the first unnumbered state set is
			// labelled "unknown 2".
			int state_set_number_field = 1; // Parse state requires 1 ahead
			lastPosition = Position; // state set can occur on same line as text
			// Main loop: each pass may read a state-set header, then a state header, then one
			// input list and its statements.
			while (Position<SelectedKey.Length) {
				if (CurrentState.Cancelled) return false;
				// Lets the UI repaint and process a cancel request during long compiles.
				// Cancellation is checked at the top of each pass.
				System.Windows.Forms.Application.DoEvents();
				ScanPercentSection(); // Get to next line
				statementStart = Position; // New word

				if (TryConsumeToken(Language.KeyDescriptions[Language.Keyword.StateSet])) { // parse state set
					int headerLineStart = lineStart;
					CurrentState.Triggers.AddHighlight(CurrentState.Positions.GetSpan(lastPosition, Position), Language.HighlightKind.StateSetHeader, "State set definition"); // So we don't report it again
					state_set_number_field++;
					int stateSetNumber;
					if (TryReadSignedInteger(out stateSetNumber)) { // If number is valid
						InputHandler.BeginStateSet(stateSetNumber.ToString(), CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetLocation(Position - Language.KeyDescriptions[Language.Keyword.StateSet].Length));
						// The line-by-itself check runs twice: before the comma, for text earlier
						// on the line, and after skipping whitespace, for text later on the same
						// line.
						if (statementStart != lineStart) { // If S.S. is on same line at another word
							CurrentState.ReportError(statementStart, Position, "STATE SET declaration S.S." + stateSetNumber.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error.");
						}

						if (!TryConsumeToken(",")) { // Fixup the comma needed for next parse
							CurrentState.ReportError(statementStart, Position, "Need comma after state set declaration");
						}
						SkipWhitespace(); // Error reporting resets...

						if (lineStart == headerLineStart) {
							CurrentState.ReportError(statementStart, Position, "STATE SET declaration S.S." + stateSetNumber.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error.");
						}

					} else {
						this.ReportError(lastPosition, Position, "S.S. should be followed by state set number.");
						InputHandler.BeginStateSet("unknown " + state_set_number_field.ToString(), CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetLocation(Position - Language.KeyDescriptions[Language.Keyword.StateSet].Length));
					}
					ScanPercentSection();
				}

				statementStart = Position; // set new word offset on line
				if (TryConsumeToken("s")) { // parse state declaration
					// stateStart points at the "s" just consumed. If no number follows, Position is
					// restored here so the "s" can be reparsed as an input or statement.
					int stateStart = Position-1;
					CurrentState.State.TokenStart = stateStart;
					int this_state_number_field;
					if (TryReadSignedInteger(out this_state_number_field)) {
						int numberEnd = Position;
						int headerLineStart = lineStart;
						if (!TryConsumeToken(",")) { // So that statement can begin
							CurrentState.ReportError(stateStart, numberEnd, "Need comma after state name");
						}

						// A state number of zero or below is reported, but the state is still
						// registered.
						if (this_state_number_field <= 0) {
							ReportError(stateStart, numberEnd, "State number cannot be zero or negative");
						}
						if (stateStart != lineStart) {
							CurrentState.ReportError(stateStart, Position, "STATE declaration S" + this_state_number_field.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error.");
						}

						CurrentState.Triggers.AddHighlight(CurrentState.Positions.GetSpan(statementStart, Position - 1), Language.HighlightKind.StateHeader, "Beginning of state S" + this_state_number_field.ToString()); // So we don't report it again

						if (!InputHandler.TryBeginState("S" + this_state_number_field.ToString(), CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetSpan(stateStart, Position), out errorText)) {
							ReportError(statementStart, Position, errorText);
						}
						SkipWhitespace();

						if (lineStart == headerLineStart) {
							CurrentState.ReportError(statementStart, Position, "STATE declaration S" + this_state_number_field.ToString() + " is not on a line by itself. Although MedEdit can interpret this, TRANS may give a cryptic error.");
						}
						ScanPercentSection();
					} else { // not a state declaration, so we skip
						// Rewind so the "s" is handled as ordinary text later in the loop.
						Position = stateStart;
					}
				} else if (ProgramPreferences.IsEnabled(ProgramPreferences.PreferenceBoolean.AllowEnhancedCode)) { // parse state name alias
					if (TryConsumeToken("_")) {
						int underscoreStart = Position-1; // the "_"
						string state_name_this;

						if (TryReadIdentifier(out state_name_this)) {
							CurrentState.Triggers.AddHighlight(CurrentState.Positions.GetSpan(statementStart, Position), Language.HighlightKind.StateHeader, "Beginning of state _" + state_name_this); // So we don't report it again
							if (!InputHandler.TryBeginState(state_name_this, CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetSpan(underscoreStart, Position), out errorText)) {
								ReportError(statementStart, Position, errorText);
							}
							ScanPercentSection();
						} else { // not a state name, so we skip
							// Rewind to the "_" when no identifier follows it.
							Position = underscoreStart; // rewind
						}
					}
				}

				int inputsStart = Position;
				int input_count = 0;
				List<Language.Expression> conditionValues = new List<Language.Expression>();
				List<Language.CommandCode> inputTypes = new List<Language.CommandCode>();
				List<Language.Expression> inputArguments = new List<Language.Expression>();
				// If a register name can be read where an input was expected, the state is treated
				// as empty. Position is rewound so the outer loop reparses that text.
				if (this.ReadRegisterName()!=null) { // ISSUE: Changed to cope with Enhanced state machine
					this.ReportError(inputsStart, Position, "Previous state appears to be empty.");
					Position=inputsStart;
				} else {
					while (true) { // Parse input descriptions separated by equal signs
						if (CurrentState.Cancelled) return false;
						bool valueDefaulted = false;
						if (TryConsumeToken("%")) {
							Position++; // Skip %
							string input_mnemonic;
							this.ReadUntil("%", out input_mnemonic);
						}
						// A leading %...% mnemonic is skipped. If no arithmetic value follows, the
						// condition value defaults to 1 and valueDefaulted is set, so a bare ":" or
						// "!" is then not taken as a timed input.
						Language.Expression conditionValue;
						if (!TryParseArithmetic(out conditionValue, out errorText, true)) { // Might not be an argument such as %CLOCK% which is an alias to #K0%L
							conditionValue = new Language.Expression(1.0m, null);
							valueDefaulted = true;
						}
						this.SkipWhitespace();
						// Halt means "no valid input". Only non-Halt inputs are added to the three
						// lists, so the lists always stay the same length.
						Language.CommandCode inputType = Language.CommandCode.Halt;
						this.statementStart = this.Position; // ISSUE: fixup location of input
						if (this.TryConsumeToken("#")) {
							if (this.Position >= this.SelectedKey.Length) break;
							char input_symbol = this.SelectedKey[this.Position];
							this.Position++;
							input_symbol = Char.ToUpper(input_symbol);
							input_count++;

							inputDescription.Clear();
							switch (input_symbol) {
								case 'T':
									inputType = Language.CommandCode.Nop;
									inputDescription.Append("Respond after specified time in ticks");
									break;
								case 'R':
									inputType = Language.CommandCode.Start;
									inputDescription.Append("Respond to a hardware input");
									break;
								case 'Z':
									inputType = Language.CommandCode.Get;
									inputDescription.Append("Respond to Z pulse");
									break;
								case 'K':
									inputType = Language.CommandCode.Set;
									inputDescription.Append("Respond to K pulse");
									break;
								case 'S':
									// Step back onto the 'S' so the whole word START can be
									// matched. Any other #S... is reported as unrecognized and
									// keeps the Halt type.
									this.Position--;
									if (this.TryConsume("START")) {
										inputType = Language.CommandCode.Jump;
										inputDescription.Append("Input condition that is met when START command is issued");
									} else {
										ReportError(statementStart, this.Position, "Unrecognized input type");
									}
									break;
								default:
									inputType = Language.CommandCode.Halt;
									ReportError(statementStart, this.Position, "Unrecognized input type");
									break;
							}
							// Let's tag it
							if (inputType != Language.CommandCode.Halt) {
								this.CurrentState.Triggers.AddHighlight(this.CurrentState.Positions.GetSpan(this.statementStart, this.Position), Language.HighlightKind.InputCondition, inputDescription.ToString());
							}
						} else {
							this.SkipWhitespace(); // reset on error
							// With no "#", a ":" or "!" right after a parsed value marks a timed
							// input and counts as Nop. A defaulted value is excluded so empty text
							// is not mistaken for an input.
							if (!valueDefaulted && (this.MatchesAt(":") || this.MatchesAt("!"))) { // Support TIM inputs
								input_count++;
								inputType = Language.CommandCode.Nop;
							} else {
								if (this.Position >= this.SelectedKey.Length) break;
								inputType = Language.CommandCode.Halt; // Error
								ReportError(statementStart, this.Position, "Expected an input designation here (e.g. #R, #Z, #K, or time designation) followed by a colon.  Are you missing a pound \"#\" symbol?  This error may also indicate that previous line is malformed.");
							}
						}

						if (inputType != Language.CommandCode.Halt) {
							this.CurrentState.State.TokenStart = this.Position; // New input token begins
							Language.Expression inputArgument = null;
							switch (inputType) {
								case Language.CommandCode.Start: // Fall through
								case Language.CommandCode.Set: // Fall through
								case Language.CommandCode.Get:
									if (!TryParseArithmetic(out inputArgument, out errorText, true)) {
										ReportError(statementStart, Position, "Input statement " + Language.KeyNames[inputType] + " lacks numerical argument: " + errorText);
									}
									break;
							}
							// Timers, START and timed inputs take no argument, and a failed parse
							// leaves null, so -1 stands for "not provided" and keeps the lists
							// aligned.
							if (inputArgument == null)
								inputArgument = new Language.Expression(-1.0, null); // not provided
							inputTypes.Add(inputType);
							conditionValues.Add(conditionValue);
							inputArguments.Add(inputArgument);
						}
						this.SkipWhitespace(); // reset on error
						// Inputs chained with "!" loop for another condition. Anything else ends
						// the input list.
						if (!this.TryConsume("!")) break; // Not a TIM input, so we finish
					}

					if (inputTypes.Count > 0) { // Can be zero
						if (!InputHandler.TryAddInputs(conditionValues, inputTypes, inputArguments, CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetLocation(inputsStart), out errorText)) {
							ReportError(lastPosition, Position, errorText);
						}
					} else { // Normally not okay
						// With no inputs, an empty input set is still registered so the state is
						// not lost. At end of text the span end is pulled back by one so it stays
						// inside the source.
						int errorEnd = Position;
						if (Position == SelectedKey.Length) errorEnd--;
						if (errorEnd >= 0) {
							ReportError(inputsStart, errorEnd, "Input statement(s) expected, e.g. #K, #R, #T, #Z, but none were found.  Either you omitted an input, or previous line ended unintentionally with --->");
							if (!InputHandler.TryAddInputs(null, null, null, CurrentState.Positions.GetLocation(lastPosition), CurrentState.Positions.GetLocation(inputsStart), out errorText)) {
								ReportError(lastPosition, Position, errorText);
							}
						}
					}
					if (Position >= SelectedKey.Length) { // We're at the end
						lastPosition = Position;
						break;
					}
					this.CurrentState.State.TokenStart = this.Position; // Statements begin
					// The colon is only required when at least one input was parsed. Otherwise the
					// missing-input error above already covers the line.
					if (inputTypes.Count > 0 && !this.TryConsumeToken(":")) { // HARDWARE INPUTS: Warn if missing colon
						this.ReportError(this.CurrentState.State.TokenStart, this.Position, "Missing colon after input and before statements");
					}
					if (this.Position >= this.SelectedKey.Length) {
						this.lastPosition = this.Position;
						break;
					}
					this.lastPosition = this.Position;
					this.CurrentState.State.TokenStart = this.Position;
					string skippedText;
					// If statement parsing fails, one raw statement is consumed so the loop makes
					// progress instead of stalling at the same position.
					if (!this.ParseStatements(0,false)) { // Begin actual statements
						this.ReadStatement(out skippedText);
					}
					// lastPosition marks where the next state, input or error span begins.
					this.lastPosition = Position; // Update in case of syntax error
				}
			}

			InputHandler.Finish(CurrentState.Positions.GetLocation(Position));

			List<string> daq_channel_available = new List<string>();
			foreach (KeyValuePair<string, decimal> channel in CurrentState.Channels) {
				if (CurrentState.Cancelled) return false;
				daq_channel_available.Add(channel.Key);
            }
            // Every configured DAQ channel name is passed on as one statement with an empty span,
            // since it comes from no position in the source.
            InputHandler.Add(new Language.Statement(Language.Keyword.DaqChannels, daq_channel_available, CurrentState.Positions.GetSpan(0,0)));
			InputHandler.Validate(CurrentState); // Handle constants never used etc.
			// Process constants used and not used
			foreach (KeyValuePair<string, decimal> constant_iter in constants) {
				// A use count of zero means the constant was defined but never referenced. This is
				// only a warning and does not fail the compile.
				if (constants.GetCount(constant_iter.Key) == 0) {
					CurrentState.ReportWarning(constants.Lookup(constant_iter.Key), "Constant ^" + constant_iter.Key + " is defined but never used");
				}
			}
			// The compile succeeds only when no errors were recorded. Warnings do not count.
			return CurrentState.State.Errors.Length == 0;
		}

		/// <summary>
		/// Moves past the next '\n' and increments the line count. Returns false without moving
		/// past the end when no newline remains.
		/// </summary>
		private bool SkipLine() {
			while (true) {
				if (Position >= SelectedKey.Length) {
					return false;
				}
				if (SelectedKey[Position] == '\n') {
					break;
				}
				Position++; // increment first since newline might come later
			}
			Position++;
			lineCount++;
			CurrentState.State.TokenStart = Position;
			return true;
		}


		/// <summary>
		/// Same as SkipLine, but works on caller-supplied position and line counters. It still
		/// updates the shared TokenStart.
		/// </summary>
		private bool SkipLine(ref int position, ref int lineNumber) {
			while (true) {
				if (position >= SelectedKey.Length) {
					return false;
				}
				if (SelectedKey[position] == '\n') {
					break;
				}
				position++; // increment first since newline might come later
			}
			position++;
			lineNumber++;
			CurrentState.State.TokenStart = position;
			return true;
		}
		/// <summary>
		/// Counts spaces and tabs as one each. Returns false if the text ends before any other
		/// character, leaving Position at the end.
		/// </summary>
		private bool CountIndent(out int count) { // Skip consecutive whitespace
			count = 0;
			while (true) {
				if (Position >= SelectedKey.Length) {
					return false;
				}
				switch (SelectedKey[Position]) {
					case ' ':
						Position++;
						count++;
						break;
					case '\t':
						Position++;
						count++;
						break;
					default:
						return true;
				}
			}
		}
	}
}
