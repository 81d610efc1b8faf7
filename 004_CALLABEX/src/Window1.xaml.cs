/*
 * Runs a desktop front end for identitySync.exe: the user selects a properties file and optionally
 * a transaction file, and the window passes them as quoted arguments for info, do, redo or undo
 * runs, showing the returned text in TextBox2. The fields strProperty and strTransaction carry
 * those selections between clicks; an empty string means nothing is selected. Every file-opening
 * handler goes through TextBoxContent, which shows the chosen path in TextBox1 and clears the
 * dialog's FileName on cancel. The History handler loads lines into arLines, which the Return-key
 * search later filters. Other handlers print the text box and list scheduled identitySync.exe
 * tasks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using System.Diagnostics;
using Microsoft.Win32;

namespace CALLABEX
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Filled only by History; stays null until then, and the Return-key search does nothing
        /// while it is null.
        /// </summary>
        public String[] arLines;
        /// <summary>
        /// Path of the chosen properties file; every run handler refuses to start while this is
        /// empty.
        /// </summary>
        public String strProperty = "";
        /// <summary>
        /// Path of the accepted transaction file; empty makes RunDo send "do" instead of "redo" and
        /// makes Undo send no file argument.
        /// </summary>
        public String strTransaction = "";

        public Window1()
        {
            InitializeComponent();
        }

        private void OpenProperty(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.InitialDirectory = Directory.GetCurrentDirectory();
            dlg.DefaultExt = ".properties";
            dlg.FileName = "CALLABEX.properties";

            dlg.Filter = "Properties (.properties)|*.properties";

            // TextBoxContent must run first, because it leaves FileName empty on cancel, so a
            // cancelled dialog also resets strProperty to "" and the run handlers then report an
            // undefined property file.
            TextBox2.Text = TextBoxContent(dlg);
            strProperty = dlg.FileName;
            
        }

        private void OpenTransaction(object sender, RoutedEventArgs e)
        {
            string strtransfile = "";
            string[] strseparator = new string[1];


            // Captures the working directory before the dialog opens, so it can be set back after
            // a file is parsed.
            string path = Directory.GetCurrentDirectory();
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.InitialDirectory = Directory.GetCurrentDirectory();
            dlg.DefaultExt = ".txt";
            dlg.FileName = "ActionFile.txt";

            dlg.Filter = "Text documents (.txt)|*.txt";

            // Splitting on '\n' leaves an empty last element when the file ends with a newline, so
            // the marker line is the second-to-last element; a cancelled dialog returns "", which
            // splits into one element.
            String[] arLinesl = TextBoxContent(dlg).Split('\n');   

            if (arLinesl.Length < 2)
            {
                MessageBox.Show("Transaction File reset");
            }
            else
            {
                // The marker line both identifies a transaction file and defines the field
                // separator: it is the separator followed by "Ends". For example, a marker
                // "##Ends" gives the separator "##".
                if (arLinesl[arLinesl.Length - 2].Contains("Ends") == true)
                {
                    strseparator[0] = arLinesl[arLinesl.Length - 2];
                    strseparator[0] = strseparator[0].Substring(0, strseparator[0].IndexOf("Ends"));

                    // Stops before the marker line and the trailing empty element, so only record
                    // lines are formatted.
                    for (int j = 0; j < arLinesl.Length - 2; j++)
                    {

                        // With separator "##", the line "a##b##Update##old##new" splits into
                        // fields a, b, Update, old and new; fields 0 and 1 are printed before the
                        // action in field 2.
                        String[] strarray = arLinesl[j].Split(strseparator, StringSplitOptions.None);
                        String straction = strarray[2];

                        strtransfile += strarray[0] + "    \t" + strarray[1] + "    \t" + straction + "\n";

                        // Create records show field 3, Update records show fields 3 and 4 as
                        // Before and After, and any other action shows only the header line.
                        // Actions are compared ignoring case.
                        if (straction.Equals("Create", StringComparison.OrdinalIgnoreCase))
                        {
                            strtransfile += strarray[3] + "\n";                        
                        }
                        else if (straction.Equals("Update", StringComparison.OrdinalIgnoreCase))
                        {
                            strtransfile += "Before  \t" + strarray[3] + "\nAfter   \t" + strarray[4] + "\n";
                        }
                        else
                        {
                            //Delete
                        }
                        

                    }
                    Directory.SetCurrentDirectory(path);
                }
                else
                {
                    // Clearing FileName after the error leaves strTransaction empty, so a rejected
                    // file is treated the same as no selection.
                    MessageBox.Show(dlg.FileName + " not a transaction File", "Error");
                    dlg.FileName = "";
                }
            }
            TextBox2.Text = strtransfile;
            // This is set even when the file was rejected or the dialog was cancelled. In both
            // cases FileName is empty here, so the transaction selection becomes empty and
            // RunDo falls back to "do".
            strTransaction = dlg.FileName;
        }

        //Print
        private void OpenPrint(object sender, RoutedEventArgs e)
        {
            PrintDialog pd = new PrintDialog();
            pd.PageRangeSelection = PageRangeSelection.AllPages;
            pd.UserPageRangeEnabled = true;

            bool? response = pd.ShowDialog();
            if (response == true)
            {
                // The whole text box content becomes one Run in one Paragraph, so the printout
                // keeps no other structure.
                FlowDocument fd = new FlowDocument(new Paragraph(new Run(TextBox2.Text)));
                fd.Name = "FlowDoc";
                fd.PageHeight = pd.PrintableAreaHeight;
                fd.PageWidth = pd.PrintableAreaWidth;
                // A column width close to the page width keeps the FlowDocument to one column per
                // page instead of splitting the text into several narrower columns.
                fd.ColumnWidth = pd.PrintableAreaWidth - 20;      
                fd.ColumnGap = 0;
                IDocumentPaginatorSource idpSource = fd;
                pd.PrintDocument(idpSource.DocumentPaginator, "CALLABEX");
            }
        }

        //Run INFO
        private void RunInfo(object sender, RoutedEventArgs e)
        {
            if (strProperty.Equals(""))
            {
                MessageBox.Show("Undefined Property File", "Error");
                TextBox2.Text = "Error: Undefined Property File";
            }
            else
            {
                TextBox1.Text = strProperty;

                var oldCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                // The property path is quoted so a path with spaces reaches identitySync.exe as
                // one argument; the returned string replaces the text box content.
                TextBox2.Text = Adapters.RunProcess("identitySync.exe", "\"" + strProperty + "\"");
                Mouse.OverrideCursor = oldCursor;
            }

        }

        //Run Do
        private void RunDo(object sender, RoutedEventArgs e)
        {

            // Same guard as RunInfo: no process is started without a property file.
            if (strProperty.Equals(""))
            {
                MessageBox.Show("Undefined Property File", "Error");
                TextBox2.Text = "Error: Undefined Property File";
            }
            else if (strTransaction.Length == 0)
            {
                Cursor previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                TextBox1.Text = strProperty;
                // No transaction file is selected, so the plain "do" command is sent.
                TextBox2.Text = Adapters.RunProcess("identitySync.exe", "\"" + strProperty + "\"" + " do ");

                Mouse.OverrideCursor = previousCursor;
            }
            else
            {
                Cursor previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                TextBox1.Text = strProperty;
                // A selected transaction file is passed quoted after "redo", which is why an
                // accepted file switches RunDo from do to redo.
                TextBox2.Text = Adapters.RunProcess("identitySync.exe", "\"" + strProperty + "\"" + " redo " + "\"" + strTransaction + "\"");

                Mouse.OverrideCursor = previousCursor;
            }
        }

        //Run undo
        private void Undo(object sender, RoutedEventArgs e)
        {
            if (strProperty.Equals(""))
            {
                MessageBox.Show("Undefined Property File", "Error");
                TextBox2.Text = "Error: Undefined Property File";
            }
            else
            {
                Cursor previousCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                TextBox1.Text = strProperty;
                // The transaction argument is optional here: the command ends after "undo" when no
                // transaction file is selected.
                TextBox2.Text = Adapters.RunProcess("identitySync.exe", "\"" + strProperty + "\"" + " undo " + (strTransaction.Length == 0 ? "" : "\"" + strTransaction + "\""));

                Mouse.OverrideCursor = previousCursor;

            }
        }

        /// <summary>
        /// Saves the current override cursor and shows the wait cursor when created, and puts the
        /// saved cursor back on Dispose, so a using block around work shows the wait cursor for its
        /// duration.
        /// </summary>
        public class WaitCursor : IDisposable
        {
            private readonly Cursor _previousCursor;

            public WaitCursor()
            {
                _previousCursor = Mouse.OverrideCursor;

                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Dispose()
            {
                Mouse.OverrideCursor = _previousCursor;
            }
        }

        //Open file display in text box
        private void History(object sender, RoutedEventArgs e)
        {

            OpenFileDialog dlg = new OpenFileDialog();

            dlg.DefaultExt = ".txt";
            dlg.FileName = "ActionHistory.txt";

            dlg.Filter = "Text documents (.txt)|*.txt";

            // arLines keeps the raw lines for the Return-key search, which reuses them without
            // reading the file again.
            arLines = TextBoxContent(dlg).Split('\n');   

            String strtransfile = "";

            // Walks backwards, so the last line of the file is shown first; the '\n' separators
            // removed by the split are not added back.
            for (Int32 j = arLines.Length - 1; j >= 0; j--)
            {
                strtransfile += arLines[j];
            }

                       
            TextBox2.Text = strtransfile;
            // Clears any earlier search text, since the text box now shows the whole freshly
            // loaded history.
            SearchBox.Text = "";
           
        }

        private void Last(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.DefaultExt = ".txt";
            dlg.FileName = "info.txt";

            dlg.Filter = "Text documents (.txt)|*.txt";

            TextBox2.Text = TextBoxContent(dlg);

        }

        //Read the scheduled identitySync.exe tasks and display info in text box
        private void Next(object sender, RoutedEventArgs e)
        {
            String strTextBox = "";
            String strWorkDir = "";
            String strXML = "";

            // Lists only the tasks directly in the Task Scheduler root folder, not tasks in
            // subfolders.
            using (Microsoft.Win32.TaskScheduler.TaskService TS = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                Microsoft.Win32.TaskScheduler.TaskFolder folder = TS.RootFolder;
                
                foreach (Microsoft.Win32.TaskScheduler.Task task in folder.Tasks)
                {
                    String str = task.Definition.Actions.ToString();
                    // A task is shown when the text of its actions contains identitysync.exe in
                    // any letter case.
                    if (str.ToLower().Contains("identitysync.exe"))
                    {
                        strWorkDir = "";
                        // The working directory is read from the task's XML definition instead of
                        // from an object property.
                        System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader( new System.IO.StringReader(task.Definition.XmlText.ToString()));
                        
                        while (reader.Read())
                        {
                            if (reader.IsStartElement())
                            {
                                if (reader.Name.Equals("WorkingDirectory")==true)
                                {
                                    // Moves from the WorkingDirectory start tag to its text node
                                    // to read the value. strWorkDir is reset for each task, so
                                    // a task without this element shows an empty directory.
                                    reader.Read();
                                    strWorkDir = reader.Value;
                                }
                                else
                                {
                                    strXML = strXML + reader.Name + ";";
                                  
                                }
                            }
                        }
                        
                        // Each matching task adds a block of name, description, state, enabled
                        // flag, next run time, working directory and actions, followed by a blank
                        // line.
                        strTextBox = strTextBox + task.Name.ToString() + "\n" + task.Definition.RegistrationInfo.Description.ToString() +
                            "\nState=" + task.State + "\tEnabled=" + task.IsActive.ToString() + "\tNext run time=" + task.NextRunTime.ToString() + "\tWorking directory=" + strWorkDir + "\tRun string=" + task.Definition.Actions.ToString() + "\n\n";
                    }
                }
            }
            TextBox2.Text = strTextBox;
        }


        /// <summary>
        /// Shared by every file-opening handler: on OK it shows the path in TextBox1 and returns
        /// the whole file text; on cancel it clears TextBox1 and the dialog's FileName and returns
        /// "", which callers read as no selection.
        /// </summary>
        private String TextBoxContent(Microsoft.Win32.OpenFileDialog dlg)
        {
            string strFile = "";

            // Show open file dialog box

            Nullable<bool> result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                // Open document
                string filename = dlg.FileName;
                TextBox1.Text = filename;
                strFile= System.IO.File.ReadAllText(filename);      

            }
            else
            {
                TextBox1.Clear();
                dlg.FileName = "";
            }

            return strFile;
        }

        private void Exit(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not only this window.
            Application.Current.Shutdown();
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("CALLABEXUser\nVersion 1.3\nCopyright fennoza Ltd 2016\n\nMore info:\nhttp://vendor.example", "CALLABEXUser");
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Runs only on Return and only after History has loaded arLines.
            if ((e.Key == Key.Return || e.Key == Key.Return) && arLines != null)
            {
                String strtransfile = "";
                  
                // Keeps the newest-first order of History. Contains is case-sensitive here, and an
                // empty SearchBox matches every line, which brings back the full history.
                for (Int32 j = arLines.Length - 1; j >= 0; j--)
                {
                    if (arLines[j].Contains(SearchBox.Text))
                    {
                        strtransfile += arLines[j];
                    }
                }
                TextBox2.Text = strtransfile;

            }
        }

        private void TextBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
        }


    }
}
