/*
 * Represents one block of a state program: a set of input conditions (ForLoop entries) paired with
 * a list of Statements. IsTriggered checks those inputs against a BoxState. TryAdvance runs the
 * statements when an input fires, or on every call in Trace mode, and reports the name of the
 * state to jump to. UpdateCounters resets the tick deadline used by Count inputs and the per-input
 * counters of the pulse kinds. SourceLocation, Diagnostic and DiagnosticCollection record where
 * source text came from and attach messages to those positions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace App {
  internal partial class Language {
    public partial class ControlStatement {

      /// <summary>
      /// Pairs counts, numbers and kinds by index, with kinds setting the length; it throws if
      /// counts or numbers has fewer entries, and extra entries in them are ignored. A null kinds
      /// list leaves the block with no inputs.
      /// </summary>
      public ControlStatement(List<Expression> counts,
                              List<CommandCode> kinds,
                              List<Expression> numbers,
                              SourceLocation location) {
        inputs = new List<ForLoop>();

        if (kinds != null) {
          for (int i = 0; i < kinds.Count; i++) {
            if (counts.Count <= i || numbers.Count <= i) {
              throw new Exception("Creating input statement with unequal numbers of input types, counts, and/or numbers");
            } else {
              inputs.Add(new ForLoop(counts[i], numbers[i], kinds[i]));
            }
          }
        }
        // -1 flag for the jump match count that we haven't computed it
        counter = -1;
        // SetLocation also allocates the statements list, so AddTransition only works once this
        // has run.
        SetLocation(location);
      }

      /// <summary>
      /// Builds the immediate block: one Always input with repeat 1 and increment -1. SetLocation
      /// must come before the Add below because it replaces the statements list.
      /// </summary>
      public ControlStatement(Statement statement, SourceLocation location) {
        inputs = new List<ForLoop>();
        // special case. Immediate execution statement (only one with no input)
        inputs.Add(new ForLoop(new Expression(1.0M, location), new Expression(-1.0M, location), CommandCode.Always));
        SetLocation(location);
        statements.Add(statement);
      }

      private Boolean IsToggleOnInput(BoxState box, Int32 number) {
        // Ignore if it's from a virtual box
        if (box.Devices == null) return false;
        // Subtracting FirstBoxId turns the box ID into the zero-based box index expected by the
        // virtual input table.
        return box.Devices.VirtualInputsForAllBoxes.GetToggleOn(box.ThisBoxID - ProgramPreferences.FirstBoxId, number);
      }

      private Boolean IsStateInput(BoxState box, Int32 number) {
        // Ignore if it's from a virtual box
        if (box.Devices == null) return false;
        return box.Devices.VirtualInputsForAllBoxes.GetState(box.ThisBoxID - ProgramPreferences.FirstBoxId, number);
      }

      private void SetLocation(SourceLocation location) {
        Location = location;
        statements = new List<Statement>();
      }

      public void AddTransition(Statement statement) { statements.Add(statement); }
      public Int32 CountTransitions() {
        if (statements == null) return 0;
        return statements.Count;
      }

      /// <summary>
      /// The default branch also clears counter, so when several inputs are listed, a Count
      /// deadline set here is cleared again if a later input is of another non-pulse kind.
      /// </summary>
      public void UpdateCounters(BoxState box) {
        if (inputs == null || inputs.Count == 0) return;
        // this counter is only used for counter inputs, but needs to be reset in other cases too
        counter = -1;
        foreach (ForLoop input in inputs) {
          switch (input.Body) {
            case CommandCode.Count: {
              // Adding 0.00001 and subtracting 1 before the truncating cast sets the deadline at
              // repeats minus one ticks ahead; for example, Repeats 5 at ElapsedTicks 100 gives
              // 4.00001, cast to 4, so counter is 104.
              decimal target =
                  input.Repeats.Evaluate(box) +
                  0.00001M - 1.0M;
              counter = box.ElapsedTicks + (long)(target);
              break;
            }
            case CommandCode.KPulse:
            case CommandCode.NormallyClosed:
            case CommandCode.RPulse: {
              input.ResetCounter(box);
              break;
            }
            default: {
              counter = -1;
              break;
            }
          }
        }
      }

      /// <summary>
      /// Inputs are checked in order and the first one that fires returns true. An Always input
      /// fires at once, so anything listed after it is never reached.
      /// </summary>
      public Boolean IsTriggered(BoxState box) {
        foreach (ForLoop input in inputs) {
          switch (input.Body) {
            case CommandCode.Always: return true; // immediate
            case CommandCode.Count: {
              // A deadline of -1 is computed lazily on first use. For example, Repeats 3 at tick
              // 10 gives counter 12, and the check below fires at tick 12 and resets counter so
              // the next cycle recomputes it.
              if (counter < 0) {
                decimal target =
                    input.Repeats.Evaluate(box) +
                    0.00001M - 1.0M;
                counter = box.ElapsedTicks + (long)(target);
              }
              if (counter <= box.ElapsedTicks) {
                counter = -1;
                return true;
              }
              break;
            }
            case CommandCode.Start2: {
              if (box.Primary.IsSignaled() &&
                  input.AdvanceIteration()) return true;
              break;
            }
            default: {
              // The remaining input types are state based (but possibly toggled)

              input.TryBegin(box);

              Int32 number =
                  input.EvaluateIncrement(box);

              // The number is used as a one-based index into Outputs and Inputs below, so only 1
              // through 64 are accepted.
              if (number < 1 || number > 64) {
                throw new Exception(" Z pulse input number " + number +
                                    " is outside allowed range 0-" + ProgramPreferences.DefaultBufferLength);
              }

              Boolean isOn = false;

              // RPulse is rewritten once into its level or toggle form according to the
              // preference, which permanently changes input.Body. On this call isOn stays false,
              // so the input cannot fire until the next check takes the specific branch.
              if (input.Body == CommandCode.RPulse) {
                // actually a toggler for a toggle system
                if (ProgramPreferences.IsEnabled
                  (ProgramPreferences.PreferenceBoolean.LevelNotToggle)) {
                  input.Body = CommandCode.RLPulse;
                } else {
                  input.Body = CommandCode.RTPulse;
                }
              } else {
                // now handle the types individually
                switch (input.Body) {
                  case CommandCode.RTPulse: {
                    isOn = IsToggleOnInput(box, number);
                    break;
                  }
                  case CommandCode.RLPulse: {
                    isOn = IsStateInput(box, number);
                    break;
                  }
                  case CommandCode.KPulse: {
                    isOn = box.Outputs[number - 1].GetCurrent();
                    break;
                  }
                  case CommandCode.NormallyClosed: {
                    isOn = box.Inputs[number - 1].GetCurrent();
                    break;
                  }
                }

                // Even when the input is on, AdvanceIteration decides whether this occurrence
                // counts as a firing.
                if (isOn && input.AdvanceIteration()) {
                  return true;
                }
              }
              break;
            }
          }
        }
        return false;
      }

      /* returns whether this input statement fired, 
       * and sets nextState to the name of the new state, if any */
      public Boolean TryAdvance(BoxState box,
                                out String nextState,
                                CountingDictionary<String, State> states, ref String message) {
        // Callers read an empty nextState as no jump, both when nothing fired and when the target
        // state was unknown.
        nextState = "";

        // Each Execute call sets i through its out parameter. A value at or above zero makes the
        // loop skip statements until position reaches i, and -1 disables skipping.
        Int32 i = -1;

        // If we're in suppression mode, act like this input matches
        if (box.Trace || IsTriggered(box)) {
          Int32 position = -1;
          Boolean found_final_state = false;
          foreach (Statement statement in statements) {
            position++;
            if (i >= 0 && i > position) continue;

            if (statement.Execute(box, out nextState, out i)) {
              if (nextState != "") {
                // In Trace mode a jump is only validated, with unknown targets recorded as
                // diagnostics in box.Timers. nextState is then cleared so no real jump happens,
                // and the loop continues through the remaining statements.
                if (box.Trace) {
                  // when we're here, we're trying to match a command at the current index in suppression mode

                  found_final_state = true;
                  // make sure that the state we jump to is already defined
                  if (!(states.ContainsKey(nextState) || KnownStates.ContainsKey(nextState))) {
                    box.Timers.Add(new Diagnostic(
                      statement.Location, "Jump to undefined state " + nextState,
                    ExportFormats.Error));
                  }
                  nextState = "";
                } else {
                  // make sure that the state we jump to is already defined
                  if (states.ContainsKey(nextState) || KnownStates.ContainsKey(nextState)) {
                    break;
                  } else {
                    nextState = "";
                    break;
                  }
                }
              }
            } else {
              // When a statement fails, its message is taken from the first entry in box.Timers.
              // It is passed to Logger only outside Trace mode.
              if (box.Trace) {
                message = box.Timers[0].Message;
              } else {
                message = box.Timers[0].Message;
                Logger.Log(message);
              }
            }
          }
          // A traced block whose statements never named a state gets an error at its last
          // statement, or at the block itself when it has no statements.
          if (box.Trace && !found_final_state) {
            SourceLocation lastLocation;
            if (statements.Count > 0) {
              lastLocation = statements[statements.Count - 1].Location;
            } else {
              lastLocation = Location;
            }
            // Didn't find a jump command--report it
            box.Timers.Add(new Diagnostic(lastLocation, "Error: statement didn't end with JUMP ---> to valid state"));
          }
          // True means the block ran, whether or not a jump target survived.
          return true;
        } else {
          return false;
        }
      }

      public override String ToString() {
        String text = "";

        if (inputs != null && inputs.Count > 0) {
          foreach (ForLoop input in inputs) {
            text += input.Repeats.ToString()
                        + " #" + pulseKindNames[input.Body];
            // An increment of -1, as set by the immediate constructor, is left out of the text.
            if (input.Increment.ToString() != "-1")
              text += " " + input.Increment.ToString();
          }
        } else {
          text += "No input";
        }
        text += " : ";
        foreach (Statement statement in statements) {
          text += "\t" + statement.ToString();
        }
        text += "\n";
        return text;
      }
    }



    public class SourceLocation {
      public Int32 StartLine;
      public Int32 LineCount;
      public Int32 Column;
      public String Comment;

      public Int32 Offset;

      String filePath;
      String upperCaseName;
      public String Label;
      public Int32 Width;

      /// <summary>
      /// Setting Name to an empty string leaves both the stored path and the upper-case name empty
      /// rather than null.
      /// </summary>
      public SourceLocation() { Name = ""; }

      public SourceLocation(Int32 startLine,
                            Int32 lineCount,
                            Int32 column,
                            String name,
                            String label) {
        // A location always spans at least one line.
        if (lineCount < 1) lineCount = 1;
        StartLine = startLine;
        LineCount = lineCount;
        Column = column;
        Name = name;
        Label = label;
      }

      /// <summary>
      /// The getter returns the upper-cased form, while FilePath keeps the original text; a null
      /// value is stored as an empty string in both.
      /// </summary>
      public String Name {
        get { return upperCaseName; }
        set {
          if (value == null) {
            filePath = "";
            upperCaseName = "";
          } else {
            filePath = value;
            upperCaseName = value.ToUpper();
          }
        }
      }

      public String FilePath { get { return filePath; } }
      /// <summary>
      /// Path.GetFileName strips any directory part from the stored path.
      /// </summary>
      public String FileName { get { return Path.GetFileName(filePath); } }

      public SourceLocation CreateEndLocation() {
        return new SourceLocation(StartLine + LineCount - 1, 1,
                            Column + LineCount - 1, Name,
                            Label);
      }
    }

    public class Diagnostic : SourceLocation {
      public String Message;
      public ExportFormats Level;

      /// <summary>
      /// Copies position fields from the location, but not Offset or Width. Name is set from
      /// FilePath, so the original case is kept and upper-cased again by the setter. This overload
      /// always uses Error level.
      /// </summary>
      public Diagnostic(SourceLocation location, String message) {
        StartLine = location.StartLine;
        LineCount = location.LineCount;
        Column = location.Column;
        Name = location.FilePath;

        Message = message;
        Label = location.Label;
        Level = ExportFormats.Error;
      }

      /// <summary>
      /// Same copy as above, but the caller chooses the level.
      /// </summary>
      public Diagnostic(SourceLocation location, String message, ExportFormats level) {
        StartLine = location.StartLine;
        LineCount = location.LineCount;
        Column = location.Column;
        Name = location.FilePath;

        Message = message;
        Label = location.Label;
        Level = level;
      }
    }

      public partial class DiagnosticCollection : List<Diagnostic> {
        public Int32 CurrentLine;
        private Int32 errorCount, warningCount;
        public String Report = "";

        public Boolean IsSorted = true;

        public DiagnosticCollection() { }

        /// <summary>
        /// Uses CurrentLine as the line, so callers set CurrentLine first.
        /// </summary>
        public void Add3(Int32 column, String message, SourceMap map) { Add4(CurrentLine, column, message, map); }
        public void Add4(Int32 line, Int32 column, String message, SourceMap map) {
          // The map turns the line and column into a SourceLocation, and the entry is then
          // appended at Error level.
          SourceLocation location = map.ResolveRange(line, column);
          AppendEntry(location, message, map, ExportFormats.Error);
        }
      }
    }
  }
