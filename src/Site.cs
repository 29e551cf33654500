namespace KidsGuard
{
    using System;
    using System.ComponentModel;
    public class Site : INotifyPropertyChanged
    {
        private string _position;
        private string _name;
        private string _url;
        public string Position
        {
            get
            {
                return _position;
            }
            set
            {
                if (_position != value)
                {
                    _position = value;
                    OnPropertyChanged("Position");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Compares raw input with the stored normalised name, so reassigning the same raw
                // text raises the change again.
                if (_name != value)
                {
                    value = value.ToLower();
                    value = value.Replace("http://", "");
                    value = value.Replace("https://", "");
                    value = value.Replace("www.", "");
                    string[] url = value.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                    if (url != null && url.Length >= 1)
                        value = url[0];
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                if (_url != value)
                {
                    value = value.ToLower();
                    value = value.Replace("http://", "");
                    value = value.Replace("https://", "");
                    if (value.Trim().IndexOf("www.") != 0)
                    {
                        value = value.Replace("www.", "");
                        value = "www." + value.Trim();
                    }
                    _url = value;
                    OnPropertyChanged("Url");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy stops a subscriber removed after the null check from causing a null
            // call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
