/*
 * Entry point of the import wizard. It builds the Autofac container once, centres the forms on the
 * primary screen, and then loops on the shared State until it is Exit. On each pass it shows the
 * form or message box for the current state. Next and Last move State one member up or down in
 * AppState, and Fail stores the message shown in the Failed state. The static properties hold
 * values that are shared, such as the chosen provider and the video migration flag that Importer
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autofac;
using QuariVex.Interfaces;
using QuariVex.Preparers;
using VersionConverter;
using VersionConverter.Common;

namespace QuariVex
{
    public static class Program
    {
        /// <summary>
        /// Importer.Import resolves the main preparer and the importer from this container.
        /// </summary>
        public static IContainer Container { get; set; }

        public static AppState State { get; set; }

        public static Point FormLocation { get; set; }

        public static string ExportFolder { get; set; }

        public static IDatabaseProviderViewModel DatabaseProviderViewModel { get; set; }

        public static bool MigrateVideoDriver { get; set; }

        /// <summary>
        /// Set only by Fail, and shown by the Failed case of the loop.
        /// </summary>
        public static string FailMessage { get; private set; }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Container = BuildContainer();

            var area = Screen.PrimaryScreen.WorkingArea;
            // Centres a 500 by 385 area. For example, a 1920 by 1040 working area at 0,0 gives
            // (710, 327), because integer division drops the half pixel.
            FormLocation = new Point(area.Left + (area.Width - 500) / 2, area.Top + (area.Height - 385) / 2);

            // The parameters form and the end-of-setup form are created once and shown again each
            // time their state comes back. The progress form is created and disposed anew on every
            // pass.
            var parametersForm = new ImportParametersForm(Container.Resolve<IEnumerable<IDatabaseProviderViewModel>>());
            var setupEndedForm = new SetupEndedForm();
            // Each form is shown modally and hides itself after moving the state on, which ends its
            // ShowDialog.
            while (State != AppState.Exit)
            {
                switch (State)
                {
                    case AppState.Parameters:
                        parametersForm.ShowDialog();
                        break;
                    case AppState.SetupEnded:
                        setupEndedForm.ShowDialog();
                        break;
                    case AppState.Import:
                        using (var importProgressForm = new ImportProgressForm())
                            importProgressForm.ShowDialog();
                        // The import runs only once, whatever closed its form.
                        if (State == AppState.Import)
                            State = AppState.Exit;
                        break;
                    // Ended and Failed each show a single message box and then end the loop.
                    case AppState.Ended:
                        MessageBox.Show("Импорт данных завершён.", Application.ProductName, MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        State = AppState.Exit;
                        break;
                    case AppState.Failed:
                        MessageBox.Show("Импорт данных завершился с ошибкой:" + Environment.NewLine + FailMessage,
                            Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        State = AppState.Exit;
                        break;
                }
            }
        }

        public static void Next()
        {
            // This relies on the declaration order of AppState: the next member by value is the
            // next step of the wizard.
            State++;
        }

        public static void Last()
        {
            State--;
        }

        public static void Fail(string message)
        {
            FailMessage = message;
            // The loop reaches the Failed case on its next pass and shows this message.
            State = AppState.Failed;
        }

        public static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();

            // Preparers expose their context interfaces (IDriverContext, IHostContext, ...) from the
            // same single instance that fills them.
            builder.RegisterAssemblyTypes(typeof(Program).Assembly)
                .Where(x => x.IsClass && !x.IsAbstract && typeof(IImportPreparer).IsAssignableFrom(x))
                .AsSelf().AsImplementedInterfaces().SingleInstance();
            // A singleton, so its operation list is built once, when it is first resolved, from
            // the preparer singletons. A missing handler throws at that point.
            builder.RegisterType<MainImportPreparer>().As<IMainImportPreparer>().SingleInstance();
            // Registered both as itself and as IImportContext on one instance. Importer takes the
            // concrete type, and users of the interface get the same object.
            builder.RegisterType<ImportContext>().AsSelf().As<IImportContext>().SingleInstance();
            builder.RegisterType<Importer>().As<IImporter>().SingleInstance();

            // Both providers are registered. Which one is used comes from the view model chosen in
            // the wizard.
            builder.RegisterModule<DatabaseProviders.PostgreSQL.PostgresDbProviderModule>();
            builder.RegisterModule<DatabaseProviders.Oracle.OracleDbProviderModule>();

            builder.RegisterModule<VideoMigration.Intellect.Registration>();
            builder.RegisterModule<VideoMigration.SecurOS.Registration>();
            builder.RegisterModule<VideoMigration.VideoNovaB.Registration>();
            builder.RegisterModule<VideoMigration.Domination.Registration>();
            builder.RegisterModule<VideoMigration.Video.Registration>();

            return builder.Build();
        }
    }
}
