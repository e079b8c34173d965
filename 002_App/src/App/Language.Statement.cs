/*
 * Runs one parsed statement of a box's script against that box's state. Execute switches on the
 * statement's keyword and updates counters, arrays, output pins, display channels and labels held
 * on the BoxState. It reports control flow back to the caller through its return value and the
 * destination and nextRelative out parameters. When box.Trace is set, most branches still resolve
 * and evaluate arguments and add diagnostics to box.Timers but skip the side effects, so the same
 * code serves as a checking pass. ToString renders the statement for display, and ControlStatement
 * holds loop inputs, a statement list, a counter and a source location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace App {
    internal partial class Language {
        public partial class Statement {
            /// <summary>
            /// Drives the box's virtual output only when devices are attached and not tracing, so a
            /// box without devices still records the event.
            /// </summary>
            private void SetOutput(Language.BoxState box, int outputPin, Language.Keyword op) {
                if ((box.Devices != null) && (!box.Trace)) {
                    box.Devices.VirtualOutputsForAllBoxes.SetState(box.ThisBoxIndex, outputPin, op == Language.Keyword.On);
                }
                // The clock is read even in trace mode, and the time is truncated to a whole
                // number when the event is recorded.
                double timeNow = Clock.GetTime(box.ThisBoxIndex);
                if (!box.Trace) {
                    // Event codes are offset by state, with pins numbered from 1 as in the event
                    // names: pin 3 switched on records 52 (TTL_Output_On_3), switched off 102.
                    box.RecordEvent((short)(outputPin - 1 + ((op == Language.Keyword.On) ? 50 : 100)), (long)timeNow);
                }
            }
            private void PrintText(Language.BoxState box, string text) {
                box.Log2(text, false);
            }
            private void PrintValue(Language.BoxState box, decimal value) {
                box.Log2(value.ToString(), false);
            }
            /// <summary>
            /// Unlike SetOutput, the pin value is recorded directly as the event code with no
            /// on/off offset.
            /// </summary>
            private void SendPulse(Language.BoxState box, short outPin) {
                box.RecordEvent(outPin, (long)Clock.GetTime(box.ThisBoxIndex));
            }
            private void SetEvent(Language.BoxState box, int eventNumber, string name) {
                box.EventNames.SetEventName(eventNumber, name);
            }
            public bool IsAssignment() {
                return keyword == Language.Keyword.VarAlias;
            }
            public void AddArgument(Language.Expression ex) {
                arguments.Add(ex);
            }
            /// <summary>
            /// Returns false when a diagnostic made the statement fail. An empty destination means
            /// no state transition, and nextRelative of -1 means no relative jump, so the caller
            /// can tell which of the three outcomes applies.
            /// </summary>
            public bool Execute(Language.BoxState box, out string destination, out int nextRelative) {
                bool retval = true;
                destination = "";
                nextRelative = -1;
                switch (keyword) {
                    case Language.Keyword.Add2:
                    case Language.Keyword.Sub:
                        // A bare ADD or SUB is reported and fails even in trace mode.
                        if (arguments.Count == 0) {
                            box.Timers.Add(new Language.Diagnostic(Location, Language.KeyDescriptions[keyword] + " keyword is not followed by variable name."));
                            return false;
                        }
                        box.Verbose = true;
                        for (int i = 0; i < arguments.Count; i++) {
                            string varName = "";
                            int arrayIndex = 0;
                            // TryResolveIndex fills in the variable name and index, and a negative
                            // index marks a plain scalar rather than an array cell.
                            if (!arguments[i].TryResolveIndex(box, ref varName, out arrayIndex)) {
                                // In trace mode the loop keeps going so every bad argument is
                                // reported, and failure is returned once after the loop.
                                retval = false;
                                if (!box.Trace) {
                                    return false;
                                }
                            } else if (arrayIndex < 0) {
                                // The name is registered before Totals is indexed, the same order
                                // used by VAR and SET.
                                box.RegisterKey(varName);
                                if (!box.Trace) {
                                    if (keyword == Language.Keyword.Add2) {
                                        box.Totals[varName]++;
                                    } else {
                                        box.Totals[varName]--;
                                    }
                                }
                            } else {
                                if (!box.Samples.ContainsKey(varName)) {
                                    box.Timers.Add(new Language.Diagnostic(Location, "Array \"" + varName + "\" was not defined using LIST or DIM"));
                                    retval = false;
                                    if (!box.Trace) {
                                        return false;
                                    }
                                    continue;
                                }
                                List<Language.ArrayCell> listToCount = box.Samples[varName];
                                // Only the upper bound is checked: a list of 5 cells rejects index
                                // 5 and reports maximum index 4. In trace mode without
                                // echoToConsole an overrun is silently skipped.
                                if (arrayIndex >= listToCount.Count) {
                                    if (!box.Trace || box.echoToConsole) {
                                        box.Timers.Add(new Language.Diagnostic(arguments[i].GetLocation(), "Subscript " + arrayIndex + " for array \"" + varName.ToUpper() + "\" exceeds array maximum index " + (listToCount.Count - 1)));
                                        retval = false;
                                    }
                                    if (!box.Trace) {
                                        return false;
                                    }
                                }
                                if (!box.Trace) {
                                    if (keyword == Language.Keyword.Add2) {
                                        listToCount[arrayIndex].Value++;
                                    } else {
                                        listToCount[arrayIndex].Value--;
                                    }
                                }
                            }
                        }
                        // Returns any failure that was deferred while tracing.
                        if (!retval) {
                            return false;
                        }
                        break;
                    case Language.Keyword.AlertOn:
                        if (box.Trace) {
                            break;
                        }
                        Console.Beep(1000, 500);
                        break;
                    case Language.Keyword.Transition:
                        // names[0] is the target state, and returning at once skips the final
                        // retval check.
                        destination = names[0];
                        return true;
                    case Language.Keyword.If:
                        bool condition;
                        // During tracing a missing condition argument counts as true, so the check
                        // does not index past the list.
                        if (box.Trace) {
                            if (arguments.Count >= 2) {
                                condition = arguments[1].Evaluate(box) > 0m;
                            } else {
                                condition = true;
                            }
                        } else {
                            // The condition is argument 1 and counts as true when it is greater
                            // than zero. Argument 0 is not read here.
                            condition = arguments[1].Evaluate(box) > 0m;
                        }
                        // A true condition, or any trace run, falls through to the next statement.
                        if (box.Trace || condition) {
                            break;
                        }
                        if (arguments.Count >= 3) {
                            // A third argument gives a relative jump, truncated toward zero, so
                            // 2.7 gives 2 and -1.5 gives -1.
                            nextRelative = (int)arguments[2].Evaluate(box);
                            break;
                        }
                        // With no jump argument a false condition sends control to the fixed
                        // destination "SX".
                        destination = "SX";
                        return true;
                    case Language.Keyword.Var:
                        foreach (string s in names) {
                            box.RegisterKey(s);
                        }
                        break;
                    case Language.Keyword.On:
                    case Language.Keyword.Off:
                        foreach (Language.Expression t in arguments) {
                            // Each pin is truncated to short. SetOutput then offsets the event
                            // code by on or off.
                            short relevantPin = (short)t.Evaluate(box);
                            SetOutput(box, relevantPin, keyword);
                        }
                        break;
                    case Language.Keyword.Set:
                        if (arguments.Count == 0) {
                            box.Timers.Add(new Language.Diagnostic(Location, "SET command lacks arguments"));
                            return false;
                        }
                        box.Verbose = true;
                        // Arguments alternate target and value, so i steps by 2. For example, SET
                        // A, 5, B(2), 7 holds four arguments, with targets at 0 and 2.
                        for (int i = 0; i < arguments.Count; i += 2) {
                            string varName = "";
                            int arrayIndex = 0;
                            if (!arguments[i].TryResolveIndex(box, ref varName, out arrayIndex)) {
                                if (!box.Trace) {
                                    return false;
                                } else {
                                    retval = false;
                                    continue;
                                }
                            }
                            // Next term is assignment
                            if (i + 1 >= arguments.Count) {
                                // An odd argument count leaves the last target without a value,
                                // and this fails even in trace mode.
                                box.Timers.Add(new Language.Diagnostic(Location, "SET variable lacks assignment"));
                                return false;
                            }
                            decimal varValue;
                            // Evaluation errors become diagnostics at the value's own location.
                            // While tracing, 0 stands in so the remaining pairs are still checked.
                            try {
                                varValue = arguments[i + 1].Evaluate(box);
                            }
                            catch (Exception e) {
                                box.Timers.Add(new Language.Diagnostic(arguments[i + 1].GetLocation(), e.Message));
                                retval = false;
                                if (!box.Trace) {
                                    return false;
                                }
                                varValue = 0.0m;
                            }
                            if (arrayIndex < 0) {
                                box.RegisterKey(varName);
                                if (!box.Trace) {
                                    box.Totals[varName] = varValue;
                                }
                                box.Verbose = true;
                            } else {
                                if (!box.Samples.ContainsKey(varName)) {
                                    box.Timers.Add(new Language.Diagnostic(Location, "Array " + varName + " was not defined using LIST or DIM"));
                                    retval = false;
                                    if (!box.Trace) {
                                        return false;
                                    }
                                    continue;
                                }
                                List<Language.ArrayCell> ListToAssignNumberTo = box.Samples[varName];
                                if (arrayIndex >= ListToAssignNumberTo.Count) {
                                    if (!box.Trace || box.echoToConsole) {
                                        // This diagnostic uses the statement's location, while the
                                        // ADD/SUB overrun uses the argument's location.
                                        box.Timers.Add(new Language.Diagnostic(Location, "Subscript " + arrayIndex + " for array \"" + varName.ToUpper() + "\" exceeds array maximum index " + (ListToAssignNumberTo.Count - 1)));
                                        retval = false;
                                    }
                                    if (!box.Trace) {
                                        return false;
                                    }
                                }
                                if (!box.Trace) {
                                    ListToAssignNumberTo[arrayIndex].Value = varValue;
                                    box.Verbose = true;
                                }
                            }
                        }
                        if (!retval) {
                            return false;
                        }
                        break;
                    case Language.Keyword.Show2:
                        // Arguments come in pairs of channel index and value, and names[i] gives
                        // the label for pair i. For example, four arguments give pairs (0,1) and
                        // (2,3), labelled names[0] and names[1].
                        for (int i = 0; (2 * i) < arguments.Count; i++) {
                            int index;
                            index = (int)arguments[2 * i].Evaluate(box);
                            if (box.Trace) {
                                // While tracing, a trailing index with no value just ends the
                                // loop. Outside tracing the value argument is indexed without that
                                // check.
                                if ((2 * i) + 1 >= arguments.Count) {
                                    break;
                                }
                                arguments[(2 * i) + 1].Evaluate(box);
                            }
                            else {
                                // Setting the channel state to true marks the slot as filled
                                // alongside its name and value.
                                box.channelNames[index] = this.names[i];
                                box.channelValues[index] = arguments[(2 * i) + 1].Evaluate(box);
                                box.channelStates[index] = true;
                            }
                        }
                        break;
                    case Language.Keyword.VarAlias:
                        // The expression is stored unevaluated under the alias name. IsAssignment
                        // identifies this keyword.
                        box.Labels.Add(names[0], arguments[0]);
                        break;
                    case Language.Keyword.ZPulse:
                        foreach (Language.Expression g in arguments) {
                            int out_pin = (int)g.Evaluate(box);
                            // A pin is accepted when it is at least 1 and below
                            // DefaultBufferLength, because it is used one-based against the
                            // zero-based Inputs list.
                            if ((out_pin >= ProgramPreferences.DefaultBufferLength) || (out_pin < 1)) {
                                if ((!box.Trace) || box.echoToConsole) {
                                    box.Timers.Add(new Language.Diagnostic(Location, "Z pulse command has value " + out_pin + " that is outside allowed range 1-" + ProgramPreferences.DefaultBufferLength));
                                    retval = false;
                                    if (!box.Trace) {
                                        return false;
                                    }
                                }
                            }
                            // Trace runs never touch inputs. In trace without echoToConsole an
                            // out-of-range pin is also silently skipped.
                            if (box.Trace) {
                                continue;
                            }
                            // Pin 1 marks Inputs[0] as pending, pin 2 Inputs[1], and so on.
                            box.Inputs[out_pin - 1].SetPending();
                        }
                        if (!retval) {
                            return false;
                        }
                        break;
                    case Language.Keyword.SendEventName:
                        // This and the following SEND cases do nothing in trace mode, and their
                        // arguments are not even evaluated.
                        if (box.Trace) {
                            break;
                        }
                        // Argument 0 is evaluated to the event number, and argument 1 supplies the
                        // name as raw text.
                        SetEvent(box, (int)arguments[0].Evaluate(box), arguments[1].GetText());
                        break;
                    case Language.Keyword.SendEvent:
                        if (box.Trace) {
                            break;
                        }
                        // The event number is truncated to short before being recorded.
                        SendPulse(box, (short)arguments[0].Evaluate(box));
                        break;
                    case Language.Keyword.SendText:
                        if (box.Trace) {
                            break;
                        }
                        // Argument 0 is taken as literal text, not evaluated.
                        PrintText(box, arguments[0].GetText());
                        break;
                    case Language.Keyword.SendNumber:
                        if (box.Trace) {
                            break;
                        }
                        PrintValue(box, arguments[0].Evaluate(box));
                        break;
                    // These keywords have no effect when executed here and leave retval true.
                    case Language.Keyword.AlertOff:
                    case Language.Keyword.HarmonicMean:
                    case Language.Keyword.Then:
                    case Language.Keyword.Else:
                    case Language.Keyword.StateSet:
                    case Language.Keyword.SumArray:
                    case Language.Keyword.SumSquareArray:
                    case Language.Keyword.Time:
                    case Language.Keyword.WithPi:
                        break;
                    default:
                        break;
                }
                return retval;
            }

            /// <summary>
            /// Produces the keyword description followed by the arguments in parentheses and then
            /// the names, each in double quotes and in a second pair of parentheses. For example:
            /// KEY(a, b) ("x").
            /// </summary>
            public override string ToString() {
                string rv = Language.KeyDescriptions[keyword];
                if ((arguments != null) && (arguments.Count > 0)) {
                    rv += "(";
                    foreach (Language.Expression g in arguments) {
                        rv += g.ToString();
                        // A separator goes after every argument that is not the same object as the
                        // last argument.
                        if ((object)g != (object)arguments[arguments.Count - 1]) {
                            rv += ", ";
                        }
                    }
                    rv += ")";
                }
                if ((names != null) && (names.Count > 0)) {
                    rv += " (";
                    foreach (string s in names) {
                        rv += ('\"').ToString() + s + '\"';
                        if (s != names[names.Count - 1]) {
                            rv += ", ";
                        }
                    }
                    rv += ")";
                }
                return rv;
            }
        }

        public partial class ControlStatement {
            /// <summary>
            /// The ForLoop list, the statement list and the counter are private to ControlStatement
            /// and are not read in the code shown here.
            /// </summary>
            private List<Language.ForLoop> inputs;
            private List<Language.Statement> statements;
            private long counter;
            public Language.SourceLocation Location;
        }
    }
}
