using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Alexa.Extensions;

namespace AlexaHost
{
    /// <summary>
    /// The host's part, to run the plug-in here: composes it through MEF from the folder that holds
    /// NssAlexaStateHandler.dll and hands it each state named on standard input, one a line.
    /// </summary>
    public class Program
    {
        [Import]
        private IAlexaStateHandler _stateHandler = null;

        public static void Main()
        {
            var program = new Program();
            var catalog = new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory, "NssAlexaStateHandler.dll");
            new CompositionContainer(catalog).ComposeParts(program);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Enum.IsDefined(typeof(AlexaState), line))
                {
                    program._stateHandler.OnStateChangedAsync((AlexaState)Enum.Parse(typeof(AlexaState), line)).Wait();
                }
                else
                {
                    Console.WriteLine($"'{line}' names no state; skipped.");
                }
            }
        }
    }
}
