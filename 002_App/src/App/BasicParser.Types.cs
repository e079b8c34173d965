/*
 * Declares helper types nested in BasicParser and a TryParse entry that parses one expression with
 * a fresh ExpressionBuilder, passing ParseFactor's result into ParseOperatorChain at level 0.
 * ConstantTable keeps a counting dictionary of values alongside a dictionary of source locations
 * that shares its comparer, so each key carries both a value and where it was defined.
 * MacroDefinition, NamedValue and ExpressionBuilder are plain holders of parse data.
 */
using System.Collections.Generic;
using System.Linq;

namespace App
{
    partial class BasicParser:Language 
    {
        public bool TryParse(out Language.Expression expression, ref string source, bool allowUnary)
        {

            BasicParser.ExpressionBuilder builder= new BasicParser.ExpressionBuilder(allowUnary,true);
            expression=ParseOperatorChain(ParseFactor(ref builder), 0, ref builder);
            // Each leftover closing parenthesis after the expression is consumed and reported on
            // its own, so parsing goes on instead of stopping at the first one.
            while (TryConsumeToken(")"))
            {
               
                ReportError( "Mismatched parentheses here");
                
            }

           // Success needs an expression that IsLogical accepts; a parsed but non-logical
           // expression is still assigned to the out parameter while the method returns false.
           return (expression!=null && expression.IsLogical());
        }


        public class MacroDefinition
        {
            public string Text;
            public string Kind;
            public int Position;

            public MacroDefinition(string text, string kind, int position)
            {
                Text = text;
                Kind = kind;
                Position = position;
            }
        }

        private class ConstantTable<TKey, TValue> : Language.CountingDictionary<TKey, TValue>
        {
            private System.Collections.Generic.Dictionary<TKey, Language.SourceLocation> entries = new System.Collections.Generic.Dictionary<TKey, SourceLocation>();

            public ConstantTable(System.Collections.Generic.IEqualityComparer<TKey> comparer)
                : base(comparer)
            {
                // Rebuilt with the comparer so location lookups treat keys as equal exactly when
                // the base dictionary does.
                entries = new System.Collections.Generic.Dictionary<TKey, SourceLocation>(comparer);
            }

            public bool TryAdd(TKey key, TValue value, Language.SourceLocation location)
            {
                // A key already present here is rejected without touching the base dictionary.
                if (entries.ContainsKey(key))
                {
                    return false;
                }

                entries.Add(key, location);
                return TryAddCounted(key, value);
            }

            public Language.SourceLocation Lookup(TKey key)
            {
                // Presence is tested on the base dictionary, so a key is found only if its counted
                // add succeeded.
                if (base.ContainsKey(key))
                {
                    return entries[key];
                }
                else
                {
                    return null;
                }
            }
        }



        public class NamedValue<T>
        {
            public string Name;
            public T Value;

            public NamedValue(NamedValue<T> other)
            {
                Name = other.Name;
                Value = other.Value;
            }

            public NamedValue(string name)
            {
                Name = name;
                Value = default(T);
            }

            public NamedValue(string name, T value)
            {
                Name = name;
                Value = value;
            }
        }

        public class ExpressionBuilder
        {
            public string Text;
            public bool AllowUnary;
            public bool AllowNesting;

            public ExpressionBuilder(bool allowUnary, bool allowNesting)
            {
                Text = "";
                AllowUnary = allowUnary;
                AllowNesting = allowNesting;
            }

            public void Append(string text)
            {
                Text += text;
            }
        }
    }
}
