namespace SignaturaCL.Example
{
    using SignaturaCL;
    using System;
    using System.IO;

    /// <summary>
    /// Does the COM client's part: creates the component as ISignaturaCL and calls the member named
    /// by the first argument, with the config (XML text) read from the file named by the second.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("SaveText <file> <text> | PrepareCMS <config.xml> | AddCMS <config.xml> | PVerify <config.xml>");
                return 1;
            }

            ISignaturaCL signatura = new SignaturaCLClass();
            bool result;
            string info, message = null;

            switch (args[0])
            {
                case "SaveText":
                    string answer = signatura.SaveText(args[1], args.Length > 2 ? args[2] : "");
                    Console.WriteLine(answer);
                    return answer == "OK" ? 0 : 1;
                case "PrepareCMS":
                    result = signatura.PrepareCMS(File.ReadAllText(args[1]), out info);
                    break;
                case "AddCMS":
                    result = signatura.AddCMS(File.ReadAllText(args[1]), out info);
                    break;
                case "PVerify":
                    result = signatura.PVerify(File.ReadAllText(args[1]), out info, out message);
                    break;
                default:
                    Console.WriteLine("Unknown method: " + args[0]);
                    return 1;
            }

            Console.WriteLine(result);
            Console.WriteLine(info);
            if (message != null) Console.WriteLine(message);
            return result ? 0 : 1;
        }
    }
}
