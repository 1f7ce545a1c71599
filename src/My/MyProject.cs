namespace cowscriptw.My
{
    // What the Visual Basic compiler generated as My.MyProject: the framework's own Computer
    // object, created once, whose Network, Keyboard and Clipboard Module1 uses.
    internal static class MyProject
    {
        private static Microsoft.VisualBasic.Devices.Computer computer;

        internal static Microsoft.VisualBasic.Devices.Computer Computer
        {
            get
            {
                if (computer == null)
                    computer = new Microsoft.VisualBasic.Devices.Computer();
                return computer;
            }
        }
    }
}
