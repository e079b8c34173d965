/*
 * Builds Language's static lookup tables. They map command codes, key bindings, operators,
 * keywords and flags to source-text spellings, descriptions, help entries and integer codes. The
 * static constructor runs once, before the first use of any static member of Language, so every
 * table is filled before other code reads it. The key-binding registry and the help catalog are
 * each filled in a local and only then stored in BindingRegistry and KeyLimitsTable. The last two
 * dictionaries are created empty with a case-insensitive comparer, and this constructor adds
 * nothing to them.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace App
{
  partial class Language
  {
    /// <summary>
    /// If anything here throws, the exception reaches callers as TypeInitializationException on
    /// first use of Language, and the type stays unusable for the rest of the process. One example
    /// is a key repeated inside one of the collection initializers.
    /// </summary>
    static Language()
    {
      // Maps the eight CommandCode values to uppercase spellings. A collection initializer calls
      // Add for each pair, so a repeated enum key throws during type initialization instead of
      // overwriting the earlier pair.
      KeyNames = new System.Collections.Generic.Dictionary<Language.CommandCode, string>() { {Language.CommandCode.Halt, "NONE"}, {Language.CommandCode.Jump, "START"}, {Language.CommandCode.Set, "K"}, {Language.CommandCode.Start, "R"}, {Language.CommandCode.Stop, "RL"}, {Language.CommandCode.Wait, "RT"}, {Language.CommandCode.Nop, "T"}, {Language.CommandCode.Get, "Z"} };
      {
        // Each AddLabel call pairs one KeyBinding with its source spelling and a description. The
        // registry is built in this local and is published through BindingRegistry only after the
        // last label is added.
        Language.KeyRegistry<Language.KeyBinding> registry = new Language.KeyRegistry<Language.KeyBinding>();
        registry.AddLabel(Language.KeyBinding.Box, "BOX", "Box number in which program is currently running");
        // The binding registered as BTIME is KeyBinding.Unset, used as it stands. Its description
        // counts timer interrupts, so on a 10ms system 100 counts make one second and 6000 counts
        // make one minute.
        registry.AddLabel(Language.KeyBinding.Unset, "BTIME", "Time after MedPC was loaded, expressed in number of Med-PC's internal timer interrupts.  On a 10ms system, this increments 100 times per second");
        registry.AddLabel(Language.KeyBinding.CurrentDate, "CURRENTDATE", "Current date");
        registry.AddLabel(Language.KeyBinding.CurrentHours, "CURRENTHOURS", "Time of day, hours");
        registry.AddLabel(Language.KeyBinding.CurrentMinutes, "CURRENTMINUTES", "Time of day, minutes");
        registry.AddLabel(Language.KeyBinding.CurrentMonth, "CURRENTMONTH", "Current month");
        registry.AddLabel(Language.KeyBinding.CurrentSeconds, "CURRENTSECONDS", "Time of day, seconds");
        registry.AddLabel(Language.KeyBinding.CurrentYear, "CURRENTYEAR", "Current year");
        // The description's own example packs year 16, month 02 and day 01 into YYMMDD as 160201.
        // The two-digit year means 2016 and 1916 would give the same number.
        registry.AddLabel(Language.KeyBinding.DateToday, "DATETODAY", "A single number condensing CURRENTYEAR, CURRENTMONTH, and CURRENTDATE into a single number in format YYMMDD.  For example, Feb 1, 2016 would be represented as 160201");
        // The six End* labels share one meaning in their descriptions. They read 0 while the box
        // runs and take their values when it ends by KILL, ABORT or ABORTFLUSH.
        registry.AddLabel(Language.KeyBinding.EndDate, "ENDDATE", "Date when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.EndHours, "ENDHOURS", "Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.EndMinutes, "ENDMINUTES", "Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.EndMonth, "ENDMONTH", "Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.EndSeconds, "ENDSECONDS", "Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.EndYear, "ENDYEAR", "Reflects when box's execution is terminated with KILL, ABORT, or ABORTFLUSH.  During execution, this has value 0");
        registry.AddLabel(Language.KeyBinding.ExperimentNumber, "EXPNUMBER", "Experiment number for subject in current session");
        registry.AddLabel(Language.KeyBinding.GroupNumber, "GROUPNUMBER", "Group number for subject in current session");
        registry.AddLabel(Language.KeyBinding.SecondsToday, "SECSTODAY", "Cumulative number of seconds past midnight");
        registry.AddLabel(Language.KeyBinding.SubjectNumber, "SUBJECTNUMBER", "Subject number for current session");
        // This is the only label spelled with dots. KeyDescriptions maps Keyword.StateSet to the
        // same text in lowercase, s.s.
        registry.AddLabel(Language.KeyBinding.StateSetId, "S.S.", "State set special identifier.");
        // The six Start* labels share one description. They record when the box was loaded, which
        // can be earlier than the #START command.
        registry.AddLabel(Language.KeyBinding.StartDate, "STARTDATE", "Reflects when box was loaded (this may occur before #START command is issued)");
        registry.AddLabel(Language.KeyBinding.StartHours, "STARTHOURS", "Reflects when box was loaded (this may occur before #START command is issued)");
        registry.AddLabel(Language.KeyBinding.StartMinutes, "STARTMINUTES", "Reflects when box was loaded (this may occur before #START command is issued)");
        registry.AddLabel(Language.KeyBinding.StartMonth, "STARTMONTH", "Reflects when box was loaded (this may occur before #START command is issued)");
        registry.AddLabel(Language.KeyBinding.StartSeconds, "STARTSECONDS", "Reflects when box was loaded (this may occur before #START command is issued)");
        registry.AddLabel(Language.KeyBinding.StartYear, "STARTYEAR", "Reflects when box was loaded (this may occur before #START command is issued)");
        // Publishes the filled registry; nothing else in this constructor reads it afterwards.
        BindingRegistry = registry;
        // Gives fourteen Operator values their source text, as symbols or words, used as they
        // stand. Divide maps to "=", and NoOp maps to the word TERMINAL rather than a symbol.
        ShortcutNames = new System.Collections.Generic.Dictionary<Language.Operator, string>() { {Language.Operator.NoOp, "TERMINAL"}, {Language.Operator.LoadA, "+"}, {Language.Operator.LoadB, "-"}, {Language.Operator.StoreA, "*"}, {Language.Operator.StoreB, "/"}, {Language.Operator.Add2, "not"}, {Language.Operator.Subtract, "AND"}, {Language.Operator.Multiply, "OR"}, {Language.Operator.Divide, "="}, {Language.Operator.Call, ">="}, {Language.Operator.Return, "<="}, {Language.Operator.Print, "<>"}, {Language.Operator.Compare, ">"}, {Language.Operator.JumpIf, "<"} };
        // Holds the same fourteen keys as ShortcutNames, so any operator that has a name also has
        // a code. Codes repeat. LoadA and LoadB ("+" and "-") both get 4, StoreA and StoreB ("*"
        // and "/") get 5, and the six operators spelled =, >=, <=, <>, > and < all get 1.
        ShortcutCodes = new System.Collections.Generic.Dictionary<Language.Operator, int>() { {Language.Operator.NoOp, 0}, {Language.Operator.LoadA, 4}, {Language.Operator.LoadB, 4}, {Language.Operator.StoreA, 5}, {Language.Operator.StoreB, 5}, {Language.Operator.Add2, 6}, {Language.Operator.Subtract, 3}, {Language.Operator.Multiply, 2}, {Language.Operator.Divide, 1}, {Language.Operator.Call, 1}, {Language.Operator.Return, 1}, {Language.Operator.Compare, 1}, {Language.Operator.JumpIf, 1}, {Language.Operator.Print, 1} };
        // Maps 52 keywords to their lowercase source text. ListNext and List2 both map to list, so
        // the text alone cannot tell those two keywords apart. Transition maps to the arrow --->
        // rather than a word.
        KeyDescriptions = new System.Collections.Generic.Dictionary<Language.Keyword, string>() { {Language.Keyword.Add2, "add"}, {Language.Keyword.AlertOn, "alerton"}, {Language.Keyword.AlertOff, "alertoff"}, {Language.Keyword.ArithmeticMean, "arithmeticmean"}, {Language.Keyword.Clear2, "clear"}, {Language.Keyword.Date, "date"}, {Language.Keyword.DefineMacro, "definemacro"}, {Language.Keyword.Dim, "dim"}, {Language.Keyword.DiskColumns, "diskcolumns"}, {Language.Keyword.DiskFormat, "diskformat"}, {Language.Keyword.DiskOptions, "diskoptions"}, {Language.Keyword.DiskVars, "diskvars"}, {Language.Keyword.Flush2, "flush"}, {Language.Keyword.GeometricMean, "geometricmean"}, {Language.Keyword.Transition, "--->"}, {Language.Keyword.HarmonicMean, "harmonicmean"}, {Language.Keyword.If, "if"}, {Language.Keyword.Then, "then"}, {Language.Keyword.Else, "else"}, {Language.Keyword.KPulse, "k"}, {Language.Keyword.Library2, "library"}, {Language.Keyword.ListNext, "list"}, {Language.Keyword.List2, "list"}, {Language.Keyword.MaxArray, "maxarray"}, {Language.Keyword.MaxArrayIndex, "maxarrayindex"}, {Language.Keyword.MinArray, "minarray"}, {Language.Keyword.MinArrayIndex, "minarrayindex"}, {Language.Keyword.Off, "off"}, {Language.Keyword.On, "on"}, {Language.Keyword.PopulationVariance, "populationvariance"}, {Language.Keyword.PrintColumns, "printcolumns"}, {Language.Keyword.PrintFormat, "printformat"}, {Language.Keyword.PrintOptions, "printoptions"}, {Language.Keyword.PrintVars, "printvars"}, {Language.Keyword.Print, "print"}, {Language.Keyword.RandomWithoutReplacement, "randd"}, {Language.Keyword.RandomWithReplacement, "randi"}, {Language.Keyword.SampleVariance, "samplevariance"}, {Language.Keyword.Set, "set"}, {Language.Keyword.Show2, "show"}, {Language.Keyword.StateSet, "s.s."}, {Language.Keyword.Sub, "sub"}, {Language.Keyword.SumArray, "sumarray"}, {Language.Keyword.SumSquareArray, "sumsquarearray"}, {Language.Keyword.Time, "time"}, {Language.Keyword.VarAlias, "var_alias"}, {Language.Keyword.WithPi, "withpi"}, {Language.Keyword.ZPulse, "z"}, {Language.Keyword.SendEventName, "sendeventname"}, {Language.Keyword.SendText, "sendtext"}, {Language.Keyword.SendNumber, "sendnumber"}, {Language.Keyword.SendEvent, "sendevent"} };
        {
          // Each of the 52 keywords in KeyDescriptions gets exactly one AddEntry call below. Calls
          // pass two, three or four arguments. The optional middle ones are a short pattern string
          // such as L[,L] and a CommandCategory; the last argument is the help text.
          Language.HelpCatalog catalog = new Language.HelpCatalog();
          // In this three-argument form the pattern comes before the help text, and no category is
          // given.
          catalog.AddEntry(Language.Keyword.Add2, "L[,L]", "command adds one to specified variable(s).  Multiple variables can be given, separated by commas.\r\n\r\nExamples:\r\nADD X;\r\n\r\nADD X, Y, A(5);");
          // This and the AlertOff, Clear2, Then and Else calls pass only one string after the
          // keyword, with no pattern or category.
          catalog.AddEntry(Language.Keyword.AlertOn, "turns on PC speaker.  Must use ALERTOFF to turn speaker off again.");
          catalog.AddEntry(Language.Keyword.AlertOff, "turns off PC speaker");
          // The range in the help example is inclusive at both ends. Indexes 0 through 9 cover 10
          // elements, matching the other L=A,X,X statistics entries.
          catalog.AddEntry(Language.Keyword.ArithmeticMean, "L=A,X,X", "calculates arithmetic mean of array elements in specified range.\r\nExample:\r\n\r\nARITHMETICMEAN X = A, 0, 9\r\n\r\nthis computes the mean of the first 10 elements of array A (i.e. elements A(0) through A(9)) and puts the result in X");
          catalog.AddEntry(Language.Keyword.Clear2, "removes text displayed by SHOW command.\r\n\r\nExample:\r\nCLEAR 1, 5\r\n\r\nThe above example clears all items between 1 and 5, inclusive");
          catalog.AddEntry(Language.Keyword.Date, "L,L,L", "returns Month, Day, and Year into first three parameters.\r\n\r\nExample:\r\n\r\nDATE A, B, C");
          // In this four-argument form the CommandCategory sits between the pattern and the help
          // text. Twelve keywords are tagged Idle, Flush2 Armed, StateSet Running and the four
          // Send keywords Finished. The rest use overloads without a category.
          catalog.AddEntry(Language.Keyword.DefineMacro, "T={T}", Language.CommandCategory.Idle, "allows large block of text to be replaced by a smaller identifier that can be used repeatedly.\r\n\r\nExample:\r\nDEFINEMACRO INPUTLIST = {\r\n^LeftLever = 1\r\n^RightLever = 2\r\n}");
          // The help text makes the upper bound inclusive: DIM X = 100 yields indexes 0 to 100,
          // which is 101 elements, not 100.
          catalog.AddEntry(Language.Keyword.Dim, "L=I", "allocates array variable.\r\n\r\nExample:\r\nDIM X = 100\r\n\r\nThis creates 101 variables, named X(0), X(1) ... up to X(100).\r\n\r\nAll these variables will initially have value zero.");
          catalog.AddEntry(Language.Keyword.DiskColumns, "=X", Language.CommandCategory.Idle, "sets number of columns in output datafile to X.\r\n\r\nExample:\r\n\r\nDISKCOLUMNS = X");
          catalog.AddEntry(Language.Keyword.DiskFormat, "=P'.'P", Language.CommandCategory.Idle, "controls appearance of numbers written to data file.\r\n\r\nExample: DISKFORMAT = 8.2\r\nWhere: 8 indicates the total number of spaces to be occupied by the number including the decimal point and 2 indicates the number of spaces to be set aside for decimal portion of the number.");
          catalog.AddEntry(Language.Keyword.DiskOptions, "=[I,]'fullheaders|condensedheaders','formfeeds|noformfeeds'", Language.CommandCategory.Idle, "controls appearance of headers in data files.  First option is either FULLHEADERS or CONDENSEDHEADERS.  Second option is either FORMFEEDS or NOFORMFEEDS.\r\n\r\nExample:\r\nDISKOPTIONS = FULLHEADERS, NOFORMFEED");
          catalog.AddEntry(Language.Keyword.DiskVars, "=V[,V]", Language.CommandCategory.Idle, "specifies one or more variables to write to disk");
          // Flush2 has an empty pattern but still carries the Armed category. Category and pattern
          // are set independently.
          catalog.AddEntry(Language.Keyword.Flush2, "", Language.CommandCategory.Armed, "writes data to disk, then continues program execution");
          catalog.AddEntry(Language.Keyword.GeometricMean, "L=A,X,X", "calculates geometric mean of array elements in specified range.\r\nExample:\r\n\r\nGEOMETRICMEAN X = A, 0, 9\r\n\r\nthis computes the geometric mean of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.Transition, "X", "transition execution to new state");
          catalog.AddEntry(Language.Keyword.HarmonicMean, "L=A,X,X", "calculates harmonic mean of array elements in specified range.\r\nExample:\r\n\r\nHARMONICMEAN X = A, 0, 9\r\n\r\nthis computes the harmonic mean of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          // Per the help text, the forms without a false branch leave execution in the current
          // state when the condition fails.
          catalog.AddEntry(Language.Keyword.If, "B'[@'T,'@'T']'", "begins a conditional statement.\r\nThere are 3 possible syntaxes, shown in the following examples:\r\n\r\nIF X = 5 [@True,@False]\r\n    @True: SET A = 1 ---> S2\r\n    @False: SET A = 0 ---> S3\r\n\r\nIF X = 5 [@True]\r\n    @True: SET A = 1 ---> S2\r\n\r\nIF X = 5 [SET A = 1] ---> S2\r\n\r\nIn the second and third example, if the condition is false, then there is no transition, i.e. execution remains in the same state.");
          // Then and Else each get an entry holding only an empty string. A lookup for them finds
          // an entry, but with no text.
          catalog.AddEntry(Language.Keyword.Then, "");
          catalog.AddEntry(Language.Keyword.Else, "");
          catalog.AddEntry(Language.Keyword.KPulse, "X", "issues K-pulse that communicates with other boxes");
          catalog.AddEntry(Language.Keyword.Library2, "T'.lib'", Language.CommandCategory.Idle, "specifies a file containing macro definitions.  Example:\r\n\r\nLIBRARY MyLibrary.lib\r\n\r\nThe file \"MyLibrary.lib\" should contain one or more DEFINEMARCO statement.  File names are not case sensitive.");
          // Unlike List2, which defines the array, ListNext reads from it. Per the help text, the
          // index variable Y advances by one on each call, so successive calls return X(Y),
          // X(Y+1), and so on.
          catalog.AddEntry(Language.Keyword.ListNext, "L=", "retrieves next item in list.\r\nExamples:\r\n\r\nS1,\r\n  0\": LIST A = X(Y)\r\n\r\nWhere A is a variable, X is an array, and Y is a variable that holds index to X, which will increment once with each call.");
          catalog.AddEntry(Language.Keyword.List2, "L=X[,X]", Language.CommandCategory.Idle, "defines an array with preset values.\r\nExamples:\r\n\r\nLIST X = 10, 15, 12, 8, 5");
          catalog.AddEntry(Language.Keyword.MaxArray, "L=A,X,X", "calculates maximum of array elements in specified range.\r\nExample:\r\n\r\nMAXARRAY X = A, 0, 9\r\n\r\nthis computes the largest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.MaxArrayIndex, "L=A,X,X", "calculates index of maximum of array elements in specified range.\r\nExample:\r\n\r\nMAXARRAYINDEX X = A, 0, 9\r\n\r\nthis computes the index of the largest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.MinArray, "L=A,X,X", "calculates minimum of array elements in specified range.\r\nExample:\r\n\r\nMINARRAY X = A, 0, 9\r\n\r\nthis computes the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.MinArrayIndex, "L=A,X,X", "calculates index minimum of array elements in specified range.\r\nExample:\r\n\r\nMINARRAYINDEX X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.Off, "X[,X]", "turns off specified digital output(s).  Multiple outputs can be given, separated by commas.\r\n\r\nExamples:\r\n\r\nOFF 2;\r\nOFF 2, 4, 6, 8;\r\n\r\n^HouseLight = 6\r\nOFF 2, 4, ^HouseLight, 8");
          catalog.AddEntry(Language.Keyword.On, "X[,X]", "turns on specified digital output(s).  Multiple outputs can be given, separated by commas. Constants and arithmetic expressions are allowed.\r\n\r\nExamples:\r\n\r\nON 2;\r\n\r\nON 2, 4, 6, 8;\r\n\r\n^HouseLight = 6\r\nON 2, 4, ^HouseLight, 8");
          catalog.AddEntry(Language.Keyword.PopulationVariance, "L=A,X,X", "calculates population variance of array elements in specified range.\r\nExample:\r\n\r\nPOPULATIONVARIANCE X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements A(0) through A(9)) and puts the result in X");
          // Print passes an empty pattern through the three-argument form, so it has no category,
          // unlike Flush2.
          catalog.AddEntry(Language.Keyword.Print, "", "prints data to printer");
          catalog.AddEntry(Language.Keyword.PrintColumns, "=X", Language.CommandCategory.Idle, "sets number of columns in printouts.\r\n\r\nExample:\r\n\r\nPRINTCOLUMNS = X");
          catalog.AddEntry(Language.Keyword.PrintFormat, "=P'.'P", Language.CommandCategory.Idle, "controls appearance of numbers printed to printer.\r\n\r\nExample: PRINTFORMAT = 8.2\r\nWhere: 8 indicates the total number of spaces to be occupied by the number including the decimal point and 2 indicates the number of spaces to be set aside for decimal portion of the number.");
          catalog.AddEntry(Language.Keyword.PrintOptions, "='fullheaders|condensedheaders','formfeeds|noformfeeds'", Language.CommandCategory.Idle, "controls appearance of headers in printouts.  First option is either FULLHEADERS or CONDENSEDHEADERS.  Second option is either FORMFEEDS or NOFORMFEEDS.\r\n\r\nExample:\r\nPRINTOPTIONS FULLHEADERS, NOFORMFEED\r\n\r\nNote: old DOS version of program also accepted two other options: 80 or 132.  These are no longer used.");
          catalog.AddEntry(Language.Keyword.PrintVars, "=V[,V]", Language.CommandCategory.Idle, "specifies one or more variables to print to printer");
          // RandomWithoutReplacement is spelled randd in KeyDescriptions and RandomWithReplacement
          // randi. The help text tells the two apart by with or without replacement.
          catalog.AddEntry(Language.Keyword.RandomWithoutReplacement, "L=A", "selects value from array WITHOUT replacement, generating a pseudo-random pattern.\r\nExample:\r\n\r\nRANDD A = B\r\n\r\nWhere B must be an array.  Value of A will be chosen pseudo-randomly from array B");
          catalog.AddEntry(Language.Keyword.RandomWithReplacement, "L=A", "selects value from array WITH replacement, generating a truly random (not pseudo-random) pattern.\r\nExample:\r\n\r\nRANDD A = B\r\n\r\nWhere B must be an array.  Value of A will be chosen randomly from array B");
          catalog.AddEntry(Language.Keyword.SampleVariance, "L=A,X,X", "calculates sample variance of array elements in specified range.\r\nExample:\r\n\r\nSAMPLEVARIANCE X = A, 0, 9\r\n\r\nthis computes the index of the smallest of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          // Worked example from the help text: A = 5 and B = 3, so C(5) = 5 * 3 + 2 = 17. This
          // shows that later assignments in one SET see the earlier ones.
          catalog.AddEntry(Language.Keyword.Set, "L=X[,L=X]", "assigns values to variables.\r\nExamples:\r\n\r\nSET A = 5, B = 3;\r\nSET C(5) = A * B + 2;\r\n\r\nThis example will set A to 5, B to 3, and C(5) to 17.");
          catalog.AddEntry(Language.Keyword.Show2, "X,T,X", "displays text and variable values to specified display slow.  Example:\r\n\r\nSHOW 1, COUNT, X\r\nWhere 1 is the slot to use, COUNT is text to show, and X is a variable whose value will be displayed.");
          // StateSet is the only keyword tagged Running.
          catalog.AddEntry(Language.Keyword.StateSet, "X", Language.CommandCategory.Running, "designates a new state set.");
          catalog.AddEntry(Language.Keyword.Sub, "L[,L]", "subtracts one from specified variable(s).  Multiple variables can be given, separated by commas.\r\nExamples:\r\n\r\nSUB A, B;r\n\r\nSUB C(5);");
          catalog.AddEntry(Language.Keyword.SumArray, "L=A,X,X", "calculates sum of array elements in specified range.\r\nExample:\r\n\r\nSUMARRAY X = A, 0, 9\r\n\r\nthis computes the sum of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.SumSquareArray, "L=A,X,X", "calculates sum of squares of array elements in specified range.\r\nExample:\r\n\r\nSUMSQUAREARRAY X = A, 0, 9\r\n\r\nthis computes the sum of the squares of the first 10 elements of array A (i.e. elements 0 through 9) and puts the result in X");
          catalog.AddEntry(Language.Keyword.Time, "L,L,L", "returns Hours, Minutes, and Seconds into first three parameters.\r\n\r\nExample:\r\n\r\nTIME A, B, C");
          catalog.AddEntry(Language.Keyword.VarAlias, "T=L", Language.CommandCategory.Idle, "defines named variables (synonyms for variables) that can be modified easily using wizard.\r\nExample:\r\n\r\nVAR_ALIAS Leverpresses = a(5)");
          // The value is read against 10000. 2500 / 10000 gives the 25% branch, and the remaining
          // 7500 give 75% to the other branch.
          catalog.AddEntry(Language.Keyword.WithPi, "B'[@'T,'@'T']'", "causes statements to be executed probabilistically using value in range 0-10000.\r\nExample:\r\n\r\nS1,\r\n  WITHPI 2500 [@True,@False]\r\n    @True: ---> S2\r\n    @False: ---> S3\r\n\r\nThis will jump to state S2 with probability 25%, and S3 with probability 75%");
          catalog.AddEntry(Language.Keyword.ZPulse, "X", "defines Z-pulse to send to other states");
          // The four Send keywords are the only ones tagged Finished. This one alone takes a
          // number followed by text (X,T).
          catalog.AddEntry(Language.Keyword.SendEventName, "X,T", Language.CommandCategory.Finished, "send PLX event name.\r\nExample:\r\n\r\nSENDEVENTNAME 10, 'CueOnset'\r\n");
          catalog.AddEntry(Language.Keyword.SendText, "T", Language.CommandCategory.Finished, "Send text to session text file.\r\nExample:\r\n\r\nSENDTEXT Start trial");
          catalog.AddEntry(Language.Keyword.SendNumber, "X", Language.CommandCategory.Finished, "Send number to session text file.\r\nExample:\r\n\r\nSENDTEXT A + 2");
          catalog.AddEntry(Language.Keyword.SendEvent, "X", Language.CommandCategory.Finished, "Send event number to timestamp (e.g. PLX) file.\r\nExample:\r\n\r\nSENDEVENT 5");
          // Publishes the catalog once all 52 entries are in place.
          KeyLimitsTable = catalog;
          // Names the four Flag values, with mixed-case spellings such as StopAbortFlush.
          KeyCodeNames = new System.Collections.Generic.Dictionary<Language.Flag, string>() { {Language.Flag.Sx, "SX"}, {Language.Flag.StopAbort, "StopAbort"}, {Language.Flag.StopAbortFlush, "StopAbortFlush"}, {Language.Flag.StopKill, "StopKill"} };
          // Created empty with OrdinalIgnoreCase, so stopkill and StopKill hit the same key.
          // Adding both spellings would therefore throw instead of giving two entries.
          KeyCodesByName = new System.Collections.Generic.Dictionary<string, Language.Flag>(System.StringComparer.OrdinalIgnoreCase);
          // Same comparer as KeyCodesByName, so BOX and box look up the same KeyBinding. This
          // constructor leaves the dictionary empty.
          BindingsByName = new System.Collections.Generic.Dictionary<string, Language.KeyBinding>(System.StringComparer.OrdinalIgnoreCase);
        }
      }
    }
  }
}
