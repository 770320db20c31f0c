/*
 * Sets up the application object. It creates the AppParameters dictionary, which other code uses
 * to pass values between pages, hooks global exception handling and builds the root frame. The
 * frame is created in InitializePhoneApplication but becomes the visual root only when its first
 * navigation completes, so the startup screen stays up until a page is ready. Closing empties the
 * dictionary and then drops it.
 */
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections.Generic;
using System.IO.IsolatedStorage;

namespace esridemo
{
    public partial class App : Application
    {
        
          /// <summary>
          /// Keyed values shared across the app. SpatialQuery writes "QueryedGraphics" and reads
          /// "MainPage", and SpatialQueryChart reads "QueryedGraphics". The field is null after
          /// Application_Closing runs.
          /// </summary>
          public Dictionary<string, object> AppParameters;
        /// <summary>
        /// Provides easy access to the root frame of the Phone Application.
        /// </summary>
        /// <returns>The root frame of the Phone Application.</returns>
        public PhoneApplicationFrame RootFrame { get; private set; }

        // 避免双重初始化
        private bool phoneApplicationInitialized = false;

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // The dictionary is created first. The exception handler is attached next, before
            // InitializeComponent, so failures during initialization also reach it.
            AppParameters = new Dictionary<string, object>();
            // 未捕捉异常的全局处理程序。
            UnhandledException += Application_UnhandledException;

            // 标准 Silverlight 初始化
            InitializeComponent();
            
            // 特定于手机的初始化
            InitializePhoneApplication();
        }

        // 应用程序启动时(例如，从“开始”菜单启动)执行的代码
        // 此代码在重新激活应用程序时不执行
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // 应用程序激活(被置于前台)时执行的代码
        // 此代码在首次启动应用程序时不执行
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // 应用程序停用(被发送至后台)时执行的代码
        // 此代码在应用程序关闭时不执行
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // 应用程序关闭(例如，用户点击“后退”)时执行的代码
        // 此代码在应用程序停用时不执行
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            AppParameters.Clear();
            AppParameters = null;
        }

        // 导航到失败页时执行的代码
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Breaks only under an attached debugger. The event is not marked handled here, so
            // otherwise the failure goes on to default handling.
            if (Debugger.IsAttached)
            {
                // 导航到失败页时导航中断
                Debugger.Break();
            }
        }

        // 出现未处理的异常时执行的代码
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                // 出现未处理异常时进入调试器
                Debugger.Break();
            }
            // Shown whether or not a debugger is attached. The message is followed by a prompt to
            // check the network, and the exception is not marked handled.
            MessageBox.Show(e.ExceptionObject.Message+"\n请检查网络环境");
        }

        #region Phone application initialization

        // 不要向此方法添加任何其他代码
        private void InitializePhoneApplication()
        {
            // The guard makes a second call return at once, so the Navigated and NavigationFailed
            // handlers are attached only once.
            if (phoneApplicationInitialized)
                return;



            // 创建框架但先不要将其设置为 RootVisual；这样可使启动屏幕保持活动状态，
            //直到准备好呈现应用程序。
            RootFrame = new TransitionFrame();
            // Subscribed before any navigation so the first completed navigation installs the
            // frame as RootVisual. The handler then removes itself, so later navigations skip it.
            RootFrame.Navigated += CompleteInitializePhoneApplication;


            // 出现导航错误时进行处理 
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

    

            // 确保我们不会再次初始化
            phoneApplicationInitialized = true;
        }

        // 不要向此方法添加任何其他代码
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // 设置根视觉对象，使应用程序呈现
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // 移除此方法使其不再响应 Frame.Navigated
            RootFrame.Navigated -= CompleteInitializePhoneApplication;

          
        }

        #endregion
    }
}
