/*
 * Base for classes that raise PropertyChanged, naming the changed property from a lambda rather
 * than a string.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Upgrade
{
    /// <summary>
    /// 属性变更通知的基类
    /// </summary>
    public abstract class NotifyObjectBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 以属性表达式（如 () => this.Status）的成员名引发 PropertyChanged
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            // Copying the delegate first keeps a subscriber that leaves between the null check and
            // the call from causing a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }
}
