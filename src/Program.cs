/*
 * Entry point: starts the Windows Forms message loop on the main window.
 */
using System;
using System.Windows.Forms;

namespace WelvoNex
{
    internal static class Program
    {
        /// <summary>
        /// 程序入口：打开主界面
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.Run(new MainForm());
        }
    }
}
