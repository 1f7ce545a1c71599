namespace cowscriptw
{
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal static class Module1
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        [System.STAThread]
        public static void Main()
        {
            string[] commandLineArguments = System.Environment.GetCommandLineArgs();
            // GetCommandLineArgs includes the executable path at index 0, so a length of 1 means
            // no script file was given and the program exits quietly.
            if (commandLineArguments.Length == 1)
                System.Environment.Exit(0);
            string filePath = commandLineArguments[1];
            // Takes the text after the last backslash as the file name used in error messages; a
            // path with no backslash is used whole.
            string fileName = filePath.Split('\\')[filePath.Split('\\').Length - 1];
            var lines = new System.Collections.ArrayList();
            Microsoft.VisualBasic.FileSystem.FileOpen(1, filePath, Microsoft.VisualBasic.OpenMode.Input);
            while (!Microsoft.VisualBasic.FileSystem.EOF(1))
                lines.Add(Microsoft.VisualBasic.FileSystem.LineInput(1));
            Microsoft.VisualBasic.FileSystem.FileClose(1);
            int ListLength = lines.Count;
            // SET UP REPLACE
            for (int line = 0; line <= ListLength; line++)
            {
                // The loop bound allows line == ListLength, so this check stops the run before
                // indexing one past the last line.
                if (line == lines.Count)
                    return;
                string toexec = lines[line].ToString();

                // DateTime.Now is read separately for each placeholder, so a line using several of
                // them can straddle a second or minute boundary and mix values.
                toexec = toexec.Replace("%hours%", System.DateTime.Now.ToString("HH"));
                toexec = toexec.Replace("%minutes%", System.DateTime.Now.ToString("mm"));
                toexec = toexec.Replace("%seconds%", System.DateTime.Now.ToString("ss"));
                toexec = toexec.Replace("%year%", System.DateTime.Now.ToString("yyyy"));
                toexec = toexec.Replace("%month%", System.DateTime.Now.ToString("MM"));
                toexec = toexec.Replace("%day%", System.DateTime.Now.ToString("dd"));
                toexec = toexec.Replace("%cowversion%", "1.7.0");
                toexec = toexec.Replace("%pcname%", System.Environment.MachineName);
                // Commands are matched against the raw line, not the placeholder-replaced text, so
                // a placeholder can never form a command keyword; only the arguments see the
                // replacements.
                if (lines[line].ToString() == "waitforenter")
                    System.Console.ReadLine();
                else if (lines[line].ToString().StartsWith("print "))
                {
                    // Prefixes include the trailing space, so "print" alone falls through to the
                    // unknown-command branch while "print " prints an empty line.
                    toexec = toexec.Substring("print ".Length);
                    System.Console.WriteLine(toexec);
                }
                else if (lines[line].ToString().StartsWith("msgbox "))
                {
                    toexec = toexec.Substring("msgbox ".Length);
                    Microsoft.VisualBasic.Interaction.MsgBox(toexec, Microsoft.VisualBasic.MsgBoxStyle.OkOnly, filePath);
                }
                else if (lines[line].ToString().StartsWith("errorbox "))
                {
                    toexec = toexec.Substring("errorbox ".Length);
                    Microsoft.VisualBasic.Interaction.MsgBox(toexec, Microsoft.VisualBasic.MsgBoxStyle.Critical, filePath);
                }
                else if (lines[line].ToString().StartsWith("infobox "))
                {
                    toexec = toexec.Substring("infobox ".Length);
                    Microsoft.VisualBasic.Interaction.MsgBox(toexec, Microsoft.VisualBasic.MsgBoxStyle.Information, filePath);
                }
                else if (lines[line].ToString().StartsWith("download "))
                {
                    toexec = toexec.Substring("download ".Length);
                    // Splitting on single spaces means a URL or target path containing a space
                    // yields more than 2 parts and is reported as an argument error.
                    var downloadLine = toexec.Split(' ');
                    if (downloadLine.Length == 2)
                    {
                        try
                        {
                            My.MyProject.Computer.Network.DownloadFile(downloadLine[0], downloadLine[1]);
                        }
                        catch (System.Exception ex)
                        {
                            System.Console.WriteLine(ex.Message);
                            // The line index is zero-based here; printErr adds 1, so index 4 is
                            // reported as line 5.
                            printErr("Got Error from above", fileName, line.ToString());
                        }
                    }
                    else
                    {
                        printErr("needed 2 Arguments but got " + downloadLine.Length.ToString() + ". See docs for help.", fileName, line.ToString());
                    }
                }
                else if (lines[line].ToString().StartsWith("presskeys "))
                {
                    toexec = toexec.Substring("presskeys ".Length);
                    My.MyProject.Computer.Keyboard.SendKeys(toexec, true);
                }
                else if (lines[line].ToString().StartsWith("title "))
                {
                    toexec = toexec.Substring("title ".Length);
                    System.Console.Title = toexec;
                }
                else if (lines[line].ToString().StartsWith("setclip "))
                {
                    toexec = toexec.Substring("setclip ".Length);
                    My.MyProject.Computer.Clipboard.SetText(toexec);
                }
                else
                {
                    // Comment lines are skipped before the "print." and "waitforkey" checks; any
                    // line starting with "REM" counts, including "REMOVE".
                    if (lines[line].ToString().StartsWith("'") || lines[line].ToString().StartsWith("//") || lines[line].ToString().StartsWith("REM"))
                        continue;
                    else if (lines[line].ToString().StartsWith("print."))
                        System.Console.WriteLine("");
                    else if (lines[line].ToString().StartsWith("waitforkey"))
                        System.Console.ReadKey();
                    else
                    {
                        printErr("Unknown Command", fileName, line.ToString());
                        // An unknown command stops the whole script after the error prompt,
                        // whereas download errors let execution continue.
                        break;
                    }
                }
            }
        }

        public static void printErr(string reason, string fileName, string line)
        {
            System.Console.ForegroundColor = System.ConsoleColor.Red;
            // The line number arrives as text and is converted back to a number only to add 1 for
            // display.
            System.Console.WriteLine("Error at " + fileName + ":" + (int.Parse(line) + 1).ToString() + " > " + reason);
            System.Console.Write("Press any key to continue . . . ");
            System.Console.ForegroundColor = System.ConsoleColor.White;
            System.Console.ReadKey();
        }
    }
}
