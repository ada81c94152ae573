/*
 * Installs the Windows service under the LocalService account, starting automatically, and creates
 * the private message queue the service reads from. Before the queue is created it grants
 * LocalService full control on it. Once the install commits it starts the service. Before
 * uninstall it stops the service if it is running.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Messaging;
using System.ServiceProcess;

namespace PagamentiMSMQ
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private MessageQueueInstaller messageQueueInstaller1;
        private IContainer components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void messageQueueInstaller1_BeforeInstall(object sender, InstallEventArgs e)
        {
            MessageQueueInstaller msmqInstaller = (MessageQueueInstaller)sender;
            AccessControlList list = new AccessControlList();

            // LocalService is the account the service runs under, as set in InitializeComponent,
            // so the running service can read this queue.
            list.Add(new MessageQueueAccessControlEntry(new Trustee("LOCALSERVICE"), MessageQueueAccessRights.FullControl));
            msmqInstaller.Permissions = list;
        }

        private void messageQueueInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            using (ServiceController serviceController = new ServiceController(serviceInstaller1.ServiceName))
            {
                // Checking the status first keeps Stop from being called on a service that is not
                // running.
                if (serviceController.Status == ServiceControllerStatus.Running)
                    serviceController.Stop();
            }
        }

        private void messageQueueInstaller1_Committed(object sender, InstallEventArgs e)
        {
            using (ServiceController serviceController = new ServiceController(serviceInstaller1.ServiceName))
            {
                // The service is started only after the queue install commits, so the queue exists
                // when OnStart begins receiving from it.
                serviceController.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.messageQueueInstaller1 = new System.Messaging.MessageQueueInstaller();

            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.BeforeUninstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_BeforeUninstall);
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            this.serviceInstaller1.DisplayName = "Pagamento MSMQ";
            this.serviceInstaller1.ServiceName = "PagamentoMSMQ";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.messageQueueInstaller1.BasePriority = 0;
            this.messageQueueInstaller1.MaximumJournalSize = MessageQueue.InfiniteQueueSize;
            this.messageQueueInstaller1.MaximumQueueSize = MessageQueue.InfiniteQueueSize;
            this.messageQueueInstaller1.Path = ".\\Private$\\Pagamenti";
            this.messageQueueInstaller1.Committed += new System.Configuration.Install.InstallEventHandler(this.messageQueueInstaller1_Committed);
            this.messageQueueInstaller1.BeforeInstall += new System.Configuration.Install.InstallEventHandler(this.messageQueueInstaller1_BeforeInstall);

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1,
            this.messageQueueInstaller1
            });
        }
    }
}
