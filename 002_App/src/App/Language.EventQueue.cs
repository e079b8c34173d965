/*
 * Runs an event queue's statements and instructions against a BoxState, and declares the Language
 * enums, several of which give two names to one value. ValidateEntries executes Statements in
 * order and stops at the first failure. Validate turns box.Trace on around ProcessInstructions, so
 * a failing instruction does not end the loop, and then also requires box.Timers to be empty. When
 * not tracing, ProcessInstructions stops at the first instruction that fails to match and calls
 * RequestStop on box.Secondary.
 */
using System;

namespace App
{
	internal partial class Language
	{
		public partial class EventQueue
		{
			/// <summary>
			/// Returns true with foundAssignment false for an empty Statements list; statements run
			/// before a failure keep their effects.
			/// </summary>
			public bool ValidateEntries(BoxState box, out bool foundAssignment, ref string error)
			{
				foundAssignment = false;
				foreach (Statement statement in Statements)
				{
					string message;
					int line;
					if (!statement.Execute(box, out message, out line))
					{
						// The error text comes from the first timer rather than from Execute's
						// message, so box.Timers must hold at least one entry whenever a statement
						// fails.
						error = box.Timers[0].Message;
						return false;
					}
					// Only statements that executed successfully are counted, so a failing
					// assignment leaves foundAssignment unchanged.
					if (statement.IsAssignment())
					{
						foundAssignment = true;
					}
				}
				return true;
			}

			public bool Validate(BoxState box)
			{
				string error = "";
				// Tracing makes ProcessInstructions match every instruction instead of stopping at
				// the first failure; the flag is cleared afterwards, since ProcessInstructions
				// returns rather than throws.
				box.Trace = true;
				bool processed = ProcessInstructions(box, ref error);
				box.Trace = false;
				// Success needs ProcessInstructions to complete and the timer list to be empty.
				return processed && box.Timers.Count == 0;
			}

			public bool ProcessInstructions(BoxState box, ref string error)
			{
				try
				{
					foreach (Instruction instruction in this.Instructions)
					{
						// TryMatchAllStates runs for every instruction it reaches; for example,
						// with Trace on, a failing second of three instructions still lets the
						// third run.
						if (!instruction.TryMatchAllStates(box, ref error) && !box.Trace)
						{
							// Asks the secondary to stop before reporting failure, so the caller's
							// false result matches a stopped box.
							box.Secondary.RequestStop();

							return false;
						}
					}
					return true;
				}
				catch (Exception ex)
				{
					// An exception returns false without calling RequestStop, unlike a failed
					// match.
					error = ex.Message;
					return false;
				}
			}

			public override string ToString()
			{
				// Joins the instruction texts with no separator; an empty queue yields an empty
				// string.
				string text = "";
				foreach (var action in this.Instructions)
				{
					text += action.ToString();
				}
				return text;
			}
		}

		protected enum ResultKind
		{
			None,
			Success,
			Warning,
			Failure,
		};
		
		public enum CommandCode
		{
			Nop,
			Start,
			Stop,
			Wait,
			Set,
			Get,
			Jump,
			Halt,
			// Names used by the inputs (ControlStatement); the values are the codes above.
			Count = Nop,
			RPulse = Start,
			RLPulse = Stop,
			RTPulse = Wait,
			KPulse = Set,
			NormallyClosed = Get,
			Start2 = Jump,
			Always = Halt
		}

		public enum Operator
		{
			NoOp,
			LoadA,
			LoadB,
			StoreA,
			StoreB,
			Add2,
			Subtract,
			Multiply,
			Divide,
			Compare,
			JumpIf,
			Call,
			Return,
			Print,
			// Names used by Expression; the values are the operators above.
			Terminal = NoOp,
			Plus = LoadA,
			Minus = LoadB,
			Multiply2 = StoreA,
			Divide2 = StoreB,
			Not = Add2,
			And = Subtract,
			Or = Multiply,
			Equal = Divide,
			Greater = Compare,
			Less = JumpIf,
			GreaterOrEqual = Call,
			LessOrEqual = Return,
			NotEqual = Print
		}

		public enum CommandCategory
		{
			Idle,
			Armed,
			Running,
			Paused,
			Finished,
			/// <summary>
			/// Preamble shares 0 with Idle and Output shares 3 with Paused, so a value cannot tell
			/// which name was used, and Enum.ToString may return either one.
			/// </summary>
			Preamble = Idle,
			Output = Paused,
		}

		public enum Keyword
		{
			Unknown,
			Add2,
			AlertOn,
			AlertOff,
			ArithmeticMean,
			Clear2,
			Date,
			DefineMacro,
			Dim,
			DiskColumns,
			DiskFormat,
			DiskOptions,
			DiskVars,
			Flush2,
			GeometricMean,
			Transition,
			HarmonicMean,
			If,
			Then,
			Else,
			KPulse,
			Library2,
			ListNext,
			List2,
			MaxArray,
			MaxArrayIndex,
			MinArray,
			MinArrayIndex,
			On,
			Off,
			PopulationVariance,
			Print,
			PrintColumns,
			PrintFormat,
			PrintOptions,
			PrintVars,
			RandomWithoutReplacement,
			RandomWithReplacement,
			SampleVariance,
			Set,
			Show2,
			StateSet,
			Sub,
			SumArray,
			SumSquareArray,
			Time,
			VarAlias,
			WithPi,
			ZPulse,
			Extra1,
			Extra2,
			SendEventName,
			SendText,
			SendNumber,
			SendEvent,
			Var,
			/// <summary>
			/// DaqChannels is another name for Var and has the same value.
			/// </summary>
			DaqChannels = Var,
		}

		public enum KeyBinding
		{
			Unset,
			Box,
			CurrentDate,
			CurrentHours,
			CurrentMinutes,
			CurrentMonth,
			CurrentYear,
			CurrentSeconds,
			DateToday,
			StartDate,
			StartHours,
			StartMinutes,
			StartSeconds,
			StartMonth,
			StartYear,
			EndDate,
			EndHours,
			EndMinutes,
			EndSeconds,
			EndMonth,
			EndYear,
			SecondsToday,
			StateSetId,
			SubjectNumber,
			GroupNumber,
			ExperimentNumber,
		}

		public enum ExportFormats
		{
			Off,
			On,
			/// <summary>
			/// Error equals Off (0) and Warning equals On (1), so each pair compares equal.
			/// </summary>
			Error = Off,
			Warning = On
		}

		public enum Channel
		{
			Constant,
			Variable,
			Array,
			StringLiteral,
			SystemVariable,
			/// <summary>
			/// Function shares 2 with Array and Literal shares 3 with StringLiteral.
			/// </summary>
			Function = Array,
			Literal = StringLiteral
		}

		public enum HighlightKind
		{
			None,
			Variable,
			Output,
			Input,
			Keyword,
			Comment,
			Number,
			Library,
			StateSet,
			Label,
			Text,
			Operator,
			Constant,
			Function,
			Error,
			Macro,
			Command,
			StateSetHeader,
			StateHeader,
			InputCondition,
			Destination,
			MacroName,
			MacroExpansion,
			SystemVariable,
			StringLiteral,
			BoldText,
			Directive,
			Section,
			Symbol,
			SearchResult,
			Unhighlight,
			/// <summary>
			/// Plain equals None (0), the enum's default value.
			/// </summary>
			Plain = None
		};


		public enum Flag
		{
			Sx,
			StopAbort,
			StopAbortFlush,
			StopKill
		}
	}
}
