/*
 * Checks arguments of the form "-x" against a map from option letter to option name and records
 * each option found under its name. Parse must run before GetOptionValue. Parse stops at the first
 * bad argument and returns a status, but options accepted before that one stay recorded.
 */
using System.Collections.Generic;

namespace sw_uploader
{
    public class CommandLineParser
    {
        public enum ECommandLineParseStatus : short
        {
            InvalidArgumentsCount,
            InvalidOptionMapping,
            InvalidOptionFormat,
            UnknownOption,
            NoError
        };

        private int minArgCount_;
        private int maxArgCount_;

        private string[] args_;

        private Dictionary<string, bool> resultMap_;
        private Dictionary<char, string> optMap_;
        
        public CommandLineParser(string[] args, int minArgCount, int maxArgCount, Dictionary<char, string> optMap)
        {
            this.args_ = args;
            this.minArgCount_ = minArgCount;
            this.maxArgCount_ = maxArgCount;
            this.optMap_ = optMap;
            this.resultMap_ = new Dictionary<string, bool>();
        }

        public ECommandLineParseStatus Parse()
        {
            // Both bounds are inclusive; SwUploader passes 0 and 2.
            if(args_.Length < minArgCount_ || args_.Length > maxArgCount_)
            {
                return ECommandLineParseStatus.InvalidArgumentsCount;
            }

            if(optMap_.Count == 0)
            {
                return ECommandLineParseStatus.InvalidOptionMapping;
            }

            foreach (string opt in this.args_)
            {
                // Only the second character is looked up, so "-nx" counts as "-n". A lone "-", or
                // a word without a leading dash, is InvalidOptionFormat.
                if (opt.Length > 1 && opt[0] == '-')
                {
                    char c = opt[1];

                    if (this.optMap_.ContainsKey(c))
                    {
                        string name = this.optMap_[c];

                        // A repeated option counts once.
                        this.resultMap_[name] = true;
                    }
                    else
                    {
                        return ECommandLineParseStatus.UnknownOption;
                    }
                }
                else
                {
                    return ECommandLineParseStatus.InvalidOptionFormat;
                }
            }
            return ECommandLineParseStatus.NoError;
        }

        public bool GetOptionValue(string opt)
        {
            bool val;

            // TryGetValue leaves val false when the name is missing, so an absent option and an
            // unknown name both read as false.
            this.resultMap_.TryGetValue(opt, out val);

            return val;
        }
    }
}
