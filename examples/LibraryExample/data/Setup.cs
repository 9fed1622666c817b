// The update's "setup": run.sh compiles it to setup.exe; it only says that it ran.
class Setup
{
    static void Main()
    {
        System.Console.WriteLine("setup.exe: BMARS3 update setup started");
    }
}
