using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace SyroNor.Utils
{
   /// <summary>
   /// Simple command line parser. No external dependancies.
   /// </summary>
   /// <remarks>Supports Arguments in the form of one of these formats:
   /// /argument1:value
   /// /argument1=value
   /// /argument2
   /// -argument3:value
   /// -argument4=value
   /// -argument5
   /// --argument6=value
   /// --argument5
   /// argument7:value
   /// argument8=value
   /// </remarks>
   public class ArgumentsParser
   {
      // Variables
      private static readonly Regex Splitter = new Regex("^-{1,2}|^/|^(?=[^=:]+[=:])|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
      /// <summary>
      /// Strips at most one leading and one trailing quote character; the lazy group keeps an inner
      /// quote, so "'a'b'" becomes "a'b".
      /// </summary>
      private static readonly Regex Remover = new Regex("^['\"]?(.*?)['\"]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

      /// <summary>
      /// Takes a string array as input and parses it for valid command line arguments,
      /// the return a <code>StringDictionary</code> with the parsed arguments for easy
      /// usage.
      /// </summary>
      /// <param name="args">The args.</param>
      /// <returns></returns>
      public static StringDictionary Parse(string[] args)
      {
         StringDictionary parameters = new StringDictionary();
         string argument = null;
         string[] parts;

         // A bare value (no prefix or separator) is paired with the argument just before it; a
         // value with no preceding argument is dropped.
         foreach (string item in args)
         {
            // Look for new arguments (/arg, -arg, etc); an unprefixed "arg:value" splits at an empty
            // prefix, so it also gives three parts.
            parts = Splitter.Split(item, 3);

            // Split is capped at 3 parts, so only the first separator counts. "/server=a=b" gives
            // "", "server", "a=b", while "/to:a:b" gives "", "to", "a:b".
            switch (parts.Length)
            {
               // Found a value (for the last argument found (if any))
               case 1:
                  if (argument == null)
                     continue;
                  // The key check uses the original case while the stored key is lowercased.
                  // StringDictionary compares keys without regard to case, so the first occurrence
                  // of an argument wins and later duplicates are ignored.
                  if (!parameters.ContainsKey(argument))
                  {
                     parts[0] = Remover.Replace(parts[0], "$1");
                     parameters.Add(argument.ToLowerInvariant(), parts[0]);
                  }
                  argument = null;
                  break;
               // Found just an argument
               case 2:
                  // Old value waiting to be added
                  if (argument != null && !parameters.ContainsKey(argument))
                     parameters.Add(argument.ToLowerInvariant(), "true");

                  // Held until the next item: a following value is attached to it, otherwise it is
                  // stored as "true".
                  argument = parts[1];
                  break;
               // Found an argument AND a value
               case 3:
                  // Old value waiting to be added
                  if (argument != null && !parameters.ContainsKey(argument))
                     parameters.Add(argument.ToLowerInvariant(), "true");

                  // A value such as "C:\file" is split on its first ':', so "/file:C:\x" keeps
                  // "C:\x" only because the cap of 3 parts leaves the rest intact.
                  argument = parts[1];

                  // Value part could be bool, string or decimal
                  if (!parameters.ContainsKey(argument))
                  {
                     parts[2] = Remover.Replace(parts[2], "$1");
                     parameters.Add(argument.ToLowerInvariant(), parts[2]);
                  }
                  argument = null;
                  break;
            }
         }

         // Final check if bool is waiting to be added.
         if (argument != null && !parameters.ContainsKey(argument))
            parameters.Add(argument.ToLowerInvariant(), "true");

         // Keys are lowercase, and any argument without a value has "true".
         return parameters;
      }
   }
}
