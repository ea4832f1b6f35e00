using System;

namespace Telrarex.Commands
{
    /// <summary>
    /// Класс, описывающий прерывание выполнения команды для перехода к редактированию
    /// </summary>
    internal class EditCommandBreakException : Exception
    {
        #region Конструкторы

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public EditCommandBreakException()
        {
        }

        #endregion
    }
}
