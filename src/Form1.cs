using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace tmTrigger
{
    public partial class Form1 : Form
    {
        BackgroundWorker bw;
        /// <summary>
        /// LoadParams fills this once before the worker starts; after that it is only read, by the
        /// worker thread.
        /// </summary>
        List<ToDo> listOfTodo = new List<ToDo>();

        public Form1()
        {
            InitializeComponent();
            try
            {
                // Ends any running copy of the executable that this form starts when its hour is
                // up, so only that later launch remains; failures are ignored.
                Process[] processes = Process.GetProcessesByName("tmRest");
                for (int i = 0; i < processes.Length; i++)
                {
                    processes[i].Kill();
                }
            }
            catch { }
            LoadParams();
            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerAsync();
        }
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Sixty passes with a one-minute sleep after each, so the form lives for roughly
                // an hour plus the time the passes take.
                for (int i = 0; i < 60; i++)
                {
                    foreach (ToDo todo in listOfTodo)
                    {
                        ProcessTodo(todo);
                    }
                    Thread.Sleep(TimeSpan.FromMinutes(1));
                }
            }
            catch { }
            // Runs after the loop whether it finished or an exception cut it short, and goes
            // through the form's thread because Close must run there.
            BeginInvoke((MethodInvoker)delegate
            {
                string workingDirectory = Directory.GetCurrentDirectory();
                Process.Start(workingDirectory + "\\tmRest.exe");
                Close();
            });
        }
        private void LoadParams()
        {
            try
            {
                // If the file is missing or fails to load, listOfTodo stays empty and the worker
                // just sleeps through its passes.
                if (File.Exists("todo.xml"))
                {
                    XmlDocument doc = new XmlDocument();
                    try
                    {
                        doc.Load("todo.xml");
                        foreach (XmlNode node in doc.DocumentElement.SelectNodes("*"))
                        {
                            // Only child elements are items, so comments are skipped. Unknown
                            // attributes are ignored and missing ones stay null.
                            ToDo todo = new ToDo();
                            foreach (XmlAttribute attri in node.Attributes)
                            {
                                switch (attri.Name)
                                {
                                    case "ProgramPath":
                                        todo.ProgramPath = attri.Value;
                                        break;
                                    case "ProgramName":
                                        todo.ProgramName = attri.Value;
                                        break;
                                    case "StartTime":
                                        todo.StartTime = attri.Value;
                                        break;
                                    case "EndTime":
                                        todo.EndTime = attri.Value;
                                        break;
                                }
                            }
                            listOfTodo.Add(todo);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }
        private void ProcessTodo(ToDo todoItem)
        {
            int hour24 = DateTime.Now.Hour;
            try
            {
                // Convert.ToInt32 turns a null from a missing attribute into 0, so an item with
                // neither time lands in the equal case; non-numeric text throws, and the item is
                // skipped on this pass.
                int startHour = Convert.ToInt32(todoItem.StartTime);
                int endHour = Convert.ToInt32(todoItem.EndTime);
                // Equal hours mean a kill and a forced start on every pass, that is, roughly once
                // a minute.
                if (startHour == endHour)
                {
                    KillProgram(todoItem.ProgramName, todoItem.ProgramPath);
                    Thread.Sleep(TimeSpan.FromSeconds(3));
                    StartProgram(todoItem.ProgramPath, true);
                }
                else if (startHour < endHour)
                {
                    // Same-day window, e.g. start 8, end 17: hour 9 starts the program, hour 17 or
                    // later kills it, and hour 7 kills it.
                    if (hour24 >= endHour)
                        KillProgram(todoItem.ProgramName, todoItem.ProgramPath);
                    else if (hour24 >= startHour)
                        StartProgram(todoItem.ProgramPath, false, todoItem.ProgramName);
                    else
                        KillProgram(todoItem.ProgramName, todoItem.ProgramPath);
                }
                else if (startHour > endHour)
                {
                    // Window across midnight, e.g. start 22, end 6: hours 23 and 3 start the
                    // program, and hour 10 kills it.
                    if (hour24 >= startHour)
                        StartProgram(todoItem.ProgramPath, false, todoItem.ProgramName);
                    else if (hour24 >= endHour)
                        KillProgram(todoItem.ProgramName, todoItem.ProgramPath);
                    else
                        StartProgram(todoItem.ProgramPath, false, todoItem.ProgramName);
                }
            }
            catch { }
        }
        private void KillProgram(string programName, string programPath)
        {
            try
            {
                // Nothing is killed when the path does not point to an existing file; processes
                // are matched by name without the extension.
                if (File.Exists(programPath))
                {
                    Process[] processes;
                    if (programName == "HLB Malaysia")
                    {
                        /* when kill the browser, need to kill mshta process to stop the autologin */
                        processes = Process.GetProcessesByName("mshta");
                        for (int i = 0; i < processes.Length; i++)
                        {
                            processes[i].Kill();
                        }
                    }
                    processes = Process.GetProcessesByName(programName);
                    for (int i = 0; i < processes.Length; i++)
                    {
                        processes[i].Kill();
                    }
                }
            }
            catch { }
        }
        private void StartProgram(string programPath, bool forceStart = false, string programName = "")
        {
            if (forceStart)
            {
                // BeginInvoke queues the start on the form's thread and returns at once; the
                // worker does not wait for it. A forced start launches even if a copy is already
                // running.
                BeginInvoke((MethodInvoker)delegate
                {
                    Process.Start(programPath);
                });
            }
            else
            {
                // With an empty name there is nothing to check against, so nothing is started.
                if (programName != "")
                {
                    bool appRunning = false;
                    foreach (var process in Process.GetProcessesByName(programName))
                    {
                        appRunning = true;
                    }
                    if (!appRunning)
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            Process.Start(programPath);
                        });
                    }
                }
            }
        }
    }
    /// <summary>
    /// One schedule entry, holding raw attribute strings; the times are whole hours compared with
    /// DateTime.Now.Hour, which runs from 0 to 23.
    /// </summary>
    class ToDo
    {
        public string ProgramPath { get; set; }
        public string ProgramName { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
