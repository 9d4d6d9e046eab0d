/*
 * Base for bindable objects: it raises PropertyChanged by property name, and SetProperty writes a
 * backing field and notifies only when the value changes.
 */
using System.ComponentModel;

public class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T storage, T value, string propertyName)
    {
        // Two nulls count as equal, so nothing fires.
        if (Equals(storage, value))
        {
            return false;
        }

        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
