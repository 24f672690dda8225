// Stand-in for the controller's tracing and logging library (Dus): every call writes one line to the console.
using System;

namespace Ixvera.Proglibs.Dus
{
    public enum Cat
    {
        DUS
    }

    public static class Dus
    {
        public enum SDSCat
        {
            BUR
        }

        public enum SDSEvent
        {
            logREL1,
            logREL2
        }

        public enum SDSMsg
        {
            BUR_TEXT_CREATE_FAILED,
            BUR_TEXT_RESTORE_FAILED
        }

        public static void Trace2(string text, Cat cat = Cat.DUS)
        {
            Console.WriteLine(cat + " trace: " + text);
        }

        public static void Fatal(string text, Cat cat = Cat.DUS)
        {
            Console.WriteLine(cat + " ERROR fatal: " + text);
        }

        public static void Fatal(string text, SDSCat cat)
        {
            Console.WriteLine(cat + " ERROR fatal: " + text);
        }

        public static void Assert(bool condition, string text)
        {
            if (!condition)
            {
                Console.WriteLine("ERROR assert failed: " + text);
            }
        }

        public static void SDSEventLog(string text, SDSEvent sdsEvent)
        {
            Console.WriteLine(sdsEvent + " event: " + text);
        }

        public static void SDSMessage(string text, SDSMsg sdsMsg)
        {
            Console.WriteLine(sdsMsg + " message: " + text);
        }
    }
}
