/*
 * Gives each Language instance a fresh box state and, on first construction, fills two shared
 * reverse-lookup tables that map names back to flags and bindings. The static tables are shared by
 * all instances, so they must already be assigned before the constructor runs.
 */
#region

    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using ClassLibraryShared;

    #endregion

namespace App
{
    internal partial class Language
    {
        public LocalOrRemote Scope;
        public static Dictionary<CommandCode, string> KeyNames;
        protected static KeyRegistry<KeyBinding> BindingRegistry;
        public static Dictionary<Operator, string> ShortcutNames;
        protected static Dictionary<Operator, int> ShortcutCodes;
        public static Dictionary<Language.Keyword, string> KeyDescriptions;
        protected static Language.HelpCatalog KeyLimitsTable;
        protected static Dictionary<Flag, string> KeyCodeNames;
        protected static Dictionary<string, Flag> KeyCodesByName;
        protected static Dictionary<string, KeyBinding> BindingsByName;
        public string SelectedKey;
        public Language.BoxState CurrentState;
        public Language.EventQueue InputHandler;
        public List<string> PendingKeys = new List<string>();


        public Language() {
            this.CurrentState = new BoxState();
            // A size mismatch only shows a message box. Construction still goes on.
            if (KeyDescriptions.Count != KeyLimitsTable.Count) {
                Object[] b = {
                             "Warning: keyDictionary and keyDescriptionDictionary are different sizes ", KeyDescriptions.Count, ", ", KeyLimitsTable.Count
                         };
                MessageBox.Show(String.Concat(b));
            }
            // The table is filled only while empty, so later instances reuse it. A name shared by
            // two flags makes Add throw ArgumentException.
            if (KeyCodesByName.Count == 0) {
                foreach (var pair1 in KeyCodeNames) {
                    KeyCodesByName.Add(pair1.Value, pair1.Key);
                }
            }
            // The same rule holds for bindings: each name must be unique.
            if (BindingsByName.Count == 0) {
                foreach (KeyValuePair<KeyBinding, string> pair in BindingRegistry) {
                    BindingsByName.Add(pair.Value, pair.Key);
                }
            }
        }
    }
}
