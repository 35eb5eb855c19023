/*
 * Presents the PostgreSQL connection settings to the settings view. Every property reads and
 * writes straight through to the PostgresDbProvider model and then raises a change notification.
 * Validation checks each field by name, and ValidateAll runs all five checks.
 */
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.PostgreSQL.UI.DbConnectionParameters
{
    /// <summary>
    /// Keeps no copies of the values, so whatever the view sets is at once the provider's state,
    /// and Provider returns that same model.
    /// </summary>
    public class ParametersViewModel : BaseViewModelWithValidation<PostgresDbProvider>, IDatabaseProviderViewModel
    {
        public ParametersViewModel(PostgresDbProvider model) : base(model)
        { 
        } 
        
        public string Name => "PostgreSQL";

        public IDatabaseProvider Provider => Model;

        public string Host
        {
            get => Model.Host;
            set
            {
                Model.Host = value;
                OnPropertyChanged();
            }
        }

        public int Port
        {
            get => Model.Port;
            set
            {
                Model.Port = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseName
        {
            get => Model.DatabaseName;
            set
            {
                Model.DatabaseName = value;
                OnPropertyChanged();
            }
        }

        public string UserName
        {
            get => Model.UserName;
            set
            {
                Model.UserName = value;
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get => Model.Password;
            set
            {
                Model.Password = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Runs every field's check in turn, so all invalid fields are reported together rather
        /// than stopping at the first one.
        /// </summary>
        public override void ValidateAll()
        {
            ValidateProperty(nameof(Host));
            ValidateProperty(nameof(Port));
            ValidateProperty(nameof(DatabaseName));
            ValidateProperty(nameof(UserName));
            ValidateProperty(nameof(Password));
        }

        /// <summary>
        /// A property name not matched by the switch adds no error. Whitespace-only text fails the
        /// same way as empty text, so a password of only spaces is rejected.
        /// </summary>
        protected override void ValidateProperty(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(Host):
                    if (string.IsNullOrWhiteSpace(Host))
                    {
                        AddValidationError(propertyName, "Необходимо указать адрес или имя сервера базы данных");
                    }

                    break;
                case nameof(Port):
                    // Accepts the TCP port range; for example, 5432 passes while 0 or 70000 add an
                    // error.
                    if (Port < 1 || Port > 65535)
                    {
                        AddValidationError(propertyName, "Значение должно быть в диапазоне от 1 до 65535");
                    }

                    break;
                case nameof(DatabaseName):
                    if (string.IsNullOrWhiteSpace(DatabaseName))
                    {
                        AddValidationError(propertyName, "Необходимо указать имя базы данных");
                    }

                    break;
                case nameof(UserName):
                    if (string.IsNullOrWhiteSpace(UserName))
                    {
                        AddValidationError(propertyName, "Необходимо указать имя пользователя");
                    }

                    break;
                case nameof(Password):
                    if (string.IsNullOrWhiteSpace(Password))
                    {
                        AddValidationError(propertyName, "Необходимо указать пароль");
                    }

                    break;
            }
        }
    }
}
