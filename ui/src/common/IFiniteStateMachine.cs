using System;

namespace common
{
    /// <summary>
    /// Конечный автомат, является базовым компонентом для реализации концепции "Поведение зависит от информации"
    /// В котором в каждый отдельный момент времени автомат находится в состоянии, 
    /// что означает выполнение строго определенного программного кода.
    /// </summary>
    public interface IFiniteStateMachine<T>
    {
        T CurrentState { get; set; }
        /// <summary>
        /// With several subscribers, invoking this multicast Func returns only the last handler's
        /// result.
        /// </summary>
        event Func<T, T, bool> ChangeValidators;
        event Action<T, T> CurrentStateChanged;
        bool RevertState();
    }
}
