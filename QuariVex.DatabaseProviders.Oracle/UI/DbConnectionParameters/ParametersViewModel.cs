/*
 * Shows the Oracle connection settings of an OracleDbProvider on the settings screen and checks
 * them. Each property reads and writes straight through to the provider, so the provider holds the
 * values, and each setter then raises a change notice. ValidateAll runs ValidateProperty for all
 * five properties, which adds an error under the property's name when a text value is blank or the
 * port is out of range.
 */
using VersionConverter.Common;

namespace QuariVex.DatabaseProviders.Oracle.UI.DbConnectionParameters
{
    public class ParametersViewModel : BaseViewModelWithValidation<OracleDbProvider>, IDatabaseProviderViewModel
    {
        public ParametersViewModel(OracleDbProvider model)
            : base(model)
        {
        }

        /// <summary>
        /// Name is a fixed label, and Provider returns the same OracleDbProvider this view model
        /// wraps.
        /// </summary>
        public string Name { get { return "Oracle"; } }

        public IDatabaseProvider Provider { get { return Model; } }

        public string Host
        {
            get { return Model.Host; }
            // The setter writes to the provider before notifying, so a listener that reads Host
            // back sees the new value; the other setters keep the same order.
            set
            {
                Model.Host = value;
                OnPropertyChanged(nameof(Host));
            }
        }

        public int Port
        {
            get { return Model.Port; }
            set
            {
                Model.Port = value;
                OnPropertyChanged(nameof(Port));
            }
        }

        public string ServiceName
        {
            get { return Model.ServiceName; }
            set
            {
                Model.ServiceName = value;
                OnPropertyChanged(nameof(ServiceName));
            }
        }

        public string UserName
        {
            get { return Model.UserName; }
            set
            {
                Model.UserName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        public string Password
        {
            get { return Model.Password; }
            // This setter is reached from the view's password-changed handler rather than through
            // a binding.
            set
            {
                Model.Password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public override void ValidateAll()
        {
            ValidateProperty(nameof(Host));
            ValidateProperty(nameof(Port));
            ValidateProperty(nameof(ServiceName));
            ValidateProperty(nameof(UserName));
            ValidateProperty(nameof(Password));
        }

        /// <summary>
        /// A property name not matched below adds no error.
        /// </summary>
        protected override void ValidateProperty(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(Host):
                    if (string.IsNullOrWhiteSpace(Host)) AddValidationError(propertyName, "Необходимо указать адрес или имя сервера базы данных");
                    break;

                case nameof(Port):
                    // Both bounds are inclusive: 1 and 65535 pass, while 0 and 65536 add an error.
                    if (Port < 1 || Port > 65535) AddValidationError(propertyName, "Значение должно быть в диапазоне от 1 до 65535");
                    break;

                case nameof(ServiceName):
                    if (string.IsNullOrWhiteSpace(ServiceName)) AddValidationError(propertyName, "Необходимо указать имя базы данных");
                    break;

                case nameof(UserName):
                    if (string.IsNullOrWhiteSpace(UserName)) AddValidationError(propertyName, "Необходимо указать имя схемы");
                    break;

                case nameof(Password):
                    if (string.IsNullOrWhiteSpace(Password)) AddValidationError(propertyName, "Необходимо указать пароль");
                    break;
            }
        }
    }
}
