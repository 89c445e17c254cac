namespace Dalvonia
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Text.RegularExpressions;

    [Serializable()]
    public class Arguments
    {
        public StringDictionary Parameters;

        public int GetCount()
        {
            if (Parameters != null)
            {
                return Parameters.Count;
            }

            return 0;
        }

        public string GetValue(string sArg)
        {
            if (Parameters == null)
            {
                return string.Empty;
            }

            if (Parameters.ContainsKey(sArg))
            {
                return Parameters[sArg];
            }

            return string.Empty;
        }

        // It initializes some private strings with the command line options
        // Must be in the form: /option (or) -option
        public Arguments(string[] Args)
        {
            // StringDictionary keys are case-insensitive, so "-StartPort" and "-startport" name
            // the same option.
            Parameters = new StringDictionary();
            // Only a leading - or / is split off, so "-startport" gives {"", "startport"} and its
            // value must follow as the next token, as in "-startport 5000".
            string Spliter = @"^-|^/";
            // At most one quote is stripped from each end: "'abc'" and "\"abc\"" both become abc.
            string Remover = @"^['""]?(.*?)['""]?$";
            Regex regexSpliter = new Regex(Spliter,
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
            Regex regexRemover = new Regex(Remover,
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string Parameter = null;
            string[] Parts;

            foreach( String Txt in Args )
            {
                // Look for new parameters (- or /)
                Parts = regexSpliter.Split(Txt, 3);
                    
                if (Parts.Length > 2)
                {
                    List<String> partsList =
                        new List<string>(Parts);

                    for (int index = partsList.Count - 1; index >= 0; index--)
                    {
                        String item = partsList[index];

                        if (string.IsNullOrEmpty(item))
                        {
                            partsList.RemoveAt(index);
                        }    
                    }
                    Parts = partsList.ToArray();
                }

                switch (Parts.Length)
                {
                // Found a value (for the last parameter
                case 1:
                    // A plain token with no option waiting for a value is dropped.
                    if (Parameter != null)
                    {
                        // The first value given for an option wins; later repeats are ignored.
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[0] = regexRemover.Replace(Parts[0], "$1");
                            Parameters.Add(Parameter, Parts[0]);
                        }
                        Parameter = null;                       
                    }
                    // All other parameters are ignored
                    break;
                // Found just a parameter   
                case 2:
                    // The last parameter didn't have value, so set that to true
                    if (Parameter != null)
                    {
                        // An option followed directly by another option is stored as "true".
                        if (!Parameters.ContainsKey(Parameter))
                            Parameters.Add(Parameter, "true");
                    }
                    Parameter = Parts[1];
                    break;
                // Parameter with enclosed value
                case 3:
                    // Parameter is not null, set that to true.
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter))
                            Parameters.Add(Parameter, "true");
                    }
                    Parameter = Parts[1];
                    // Remove possible enclosing characters (",')
                    if (!Parameters.ContainsKey(Parameter))
                    {
                        Parts[2] = regexRemover.Replace(Parts[2], "$1");
                        Parameters.Add(Parameter, Parts[2]);
                    }
                    // Make sure the rest of string will be discarded.
                    Parameter = null;
                    break;
                }

            }

            // In case a parameter is still waiting, store it with true value
            if (Parameter != null)
            {
                // A lone - or / leaves an empty name, which is not stored here.
                if (!String.IsNullOrEmpty(Parameter))
                {
                    if (!Parameters.ContainsKey(Parameter))
                        Parameters.Add(Parameter, "true");
                }
            }
        }

        public string this[string Param]
        {
            get
            {
                // Returns null for an unknown option, which is what Program tests for; GetValue
                // returns an empty string instead.
                return (Parameters[Param]);
            }
        }
    }
}
