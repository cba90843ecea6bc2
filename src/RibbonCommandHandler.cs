using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace zenroZo
{
    /// <summary>
    /// Обработчик команд для кнопок Ribbon
    /// </summary>
    public class RibbonCommandHandler : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return Application.DocumentManager.MdiActiveDocument != null;
        }

        public void Execute(object parameter)
        {
            if (parameter is RibbonButton button)
            {
                if (button.CommandParameter != null)
                {
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // The parameter's trailing space ends the command like Enter. The string is
                    // queued and runs only after this ribbon handler returns, with echo on.
                    doc?.SendStringToExecute(button.CommandParameter.ToString(), true, false, true);
                }
            }
        }
    }
}
