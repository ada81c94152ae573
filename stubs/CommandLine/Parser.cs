// Stand-in for CommandLineParser 1.9 (NuGet serves only 2.x, whose API differs): only what the
// client's Opzioni and Main call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public char ShortName { get; }
        public string LongName { get; }
        /// <summary>
        /// Required is stored but never checked, so leaving out a required option is no error here,
        /// while CommandLineParser 1.9 reports it as a parsing error.
        /// </summary>
        public bool Required { get; set; }
        public object DefaultValue { get; set; }
        public string HelpText { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
        public string HelpText { get; set; }
    }

    public class Parser
    {
        public static readonly Parser Default = new Parser();

        // Errors of the last parse, for HelpText.DefaultParsingErrorsHandler.
        internal static readonly List<string> Errori = new List<string>();

        internal static List<(PropertyInfo Proprieta, OptionAttribute Opzione)> Opzioni(object options)
        {
            return (from p in options.GetType().GetProperties()
                    let a = p.GetCustomAttribute<OptionAttribute>()
                    where a != null
                    select (p, a)).ToList();
        }

        internal static MethodInfo MetodoAiuto(object options)
        {
            return options.GetType().GetMethods().First(m => m.GetCustomAttribute<HelpOptionAttribute>() != null);
        }

        /// <summary>
        /// Sets the options from "-x valore", "--nome valore" or "--nome=valore", the others to
        /// their DefaultValue. On --help or an error, writes the help text to standard error and
        /// returns false.
        /// </summary>
        public bool ParseArguments(string[] args, object options)
        {
            var opzioni = Opzioni(options);
            bool aiuto = false;

            Errori.Clear();
            foreach (var o in opzioni.Where(o => o.Opzione.DefaultValue != null))
                o.Proprieta.SetValue(options, o.Opzione.DefaultValue);

            for (int i = 0; i < args.Length; i++)
            {
                string nome = args[i], valore = null;
                if (nome == "--help")
                {
                    aiuto = true;
                    continue;
                }
                if (nome.StartsWith("--") && nome.Contains("="))
                {
                    valore = nome.Substring(nome.IndexOf('=') + 1);
                    nome = nome.Substring(0, nome.IndexOf('='));
                }

                var trovata = opzioni.FirstOrDefault(o => nome == "-" + o.Opzione.ShortName || nome == "--" + o.Opzione.LongName);
                if (trovata.Proprieta == null)
                    Errori.Add("Opzione sconosciuta: " + nome);
                else if (valore == null && i + 1 == args.Length)
                    Errori.Add("Manca il valore dell'opzione " + nome);
                else
                {
                    // Every matched option takes the next argument as its value, a bool one too,
                    // whereas CommandLineParser 1.9 treats a bool option as a switch set by its
                    // name alone; such a switch given last gives a missing-value error here.
                    valore = valore ?? args[++i];
                    try
                    {
                        trovata.Proprieta.SetValue(options, Convert.ChangeType(valore, trovata.Proprieta.PropertyType, CultureInfo.InvariantCulture));
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException)
                    {
                        Errori.Add("Valore non valido per l'opzione " + nome + ": " + valore);
                    }
                }
            }

            if (!aiuto && Errori.Count == 0)
                return true;

            Console.Error.WriteLine(MetodoAiuto(options).Invoke(options, null));
            return false;
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        private readonly StringBuilder testo = new StringBuilder();

        /// <summary>
        /// The program's name, then each option with its help text and default, then --help.
        /// </summary>
        public static HelpText AutoBuild(object options, Action<HelpText> onError, bool verbsIndex)
        {
            var help = new HelpText();
            var programma = Assembly.GetEntryAssembly().GetName();

            help.testo.AppendLine(programma.Name + " " + programma.Version).AppendLine();
            foreach (var (_, o) in Parser.Opzioni(options))
                help.testo.AppendLine(string.Format("  -{0}, --{1,-10} {2}{3}", o.ShortName, o.LongName, o.HelpText,
                    o.DefaultValue == null ? "" : " (predefinito: " + o.DefaultValue + ")"));
            help.testo.AppendLine(string.Format("  {0,-16} {1}", "--help", Parser.MetodoAiuto(options).GetCustomAttribute<HelpOptionAttribute>().HelpText));

            onError(help);
            return help;
        }

        /// <summary>
        /// Puts the errors of the last parse at the top of the help text.
        /// </summary>
        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            if (Parser.Errori.Count > 0)
                current.testo.Insert(0, "ERRORE:" + Environment.NewLine +
                    string.Concat(Parser.Errori.Select(e => "  " + e + Environment.NewLine)) + Environment.NewLine);
        }

        public override string ToString() => testo.ToString();

        public static implicit operator string(HelpText help) => help.ToString();
    }
}
