/*
 * Reports the open project's file in the project application's process as a document, read through
 * COM automation. CheckForProcess picks the process by name, then GetDocumentInfo reads the active
 * project's full path from the running application object and builds the document from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.MsProject
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PerApplication)]
    public class MsProjectRetriever : DocumentRetreiverBase
    {
        private const uint RpcEServerCallRetryLater = 2147549450u;

        private readonly Dictionary<string, DocumentInfo> _docCache = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// The process name is matched case-insensitively, so "winproj" matches as well.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            const string processName = "WINPROJ";

            return
                string.Equals(application.ProcessName, 
                processName, StringComparison.InvariantCultureIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            dynamic msProject = null;

            try
            {
                // The application object is released in the finally block, including on the early
                // null return and on any exception.
                msProject = MarshalEx.GetActiveObject("MSProject.Application");

                dynamic activeProject = ReflectionDynamicWrapperExtension.ReflectionDynamicWrapper(msProject).ActiveProject;

                dynamic activeProjectFullName = ReflectionDynamicWrapperExtension.ReflectionDynamicWrapper(activeProject).FullName;
                // With no full name there is no document to report, so null is returned.
                if(string.IsNullOrEmpty(activeProjectFullName))
                    return null;

                var documentInfo = new DocumentInfo();
                // For example, C:\Plans\Build.mpp gives the group "Build", and the whole path
                // becomes DocumentName.
                documentInfo.DocumentGroupName = Path.GetFileNameWithoutExtension(activeProjectFullName);
                documentInfo.DocumentName = activeProjectFullName;
                documentInfo.DocumentType = "text";
                return documentInfo;
            }
            finally
            {
                if (msProject != null)
                {
                    Marshal.ReleaseComObject(msProject);
                }
            }
        }
    }
}
