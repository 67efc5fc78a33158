// Stand-in for HandyControl.Data (not the real library): routed event args carrying a value.
using System.Windows;

namespace HandyControl.Data;

public class FunctionEventArgs<T> : RoutedEventArgs
{
    public FunctionEventArgs(T info) => Info = info;

    public T Info { get; set; }
}
