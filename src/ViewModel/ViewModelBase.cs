/*
 * Base for view models that WPF bindings watch through INotifyPropertyChanged; property names come
 * from CallerMemberName, so a setter calling these methods needs to pass no name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZenteTia.ViewModel
{
    /// <summary>
    /// 뷰모델 공통 부분. SetProperty가 값이 바뀔 때 호출한 속성의 PropertyChanged를 알린다.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The test uses EqualityComparer<T>.Default, so assigning an equal value, such as a
            // string with the same content, raises no event and returns false.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
