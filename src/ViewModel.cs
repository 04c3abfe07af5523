using System.ComponentModel;

namespace Circuit
{
	/// <summary>
	/// Base of view models: raises PropertyChanged for the named property.
	/// </summary>
	public class ViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged (string propertyName)
		{
			var h = PropertyChanged;
			if (h != null)
				h (this, new PropertyChangedEventArgs (propertyName));
		}
	}
}
