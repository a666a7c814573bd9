using System;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Database;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// On a configuration refresh, pauses or resumes the background SIS integrity task as
    /// "enableBackgroundSisIntegrity" says.
    /// </summary>
    public class SisIntegrityBackgroundTaskConfigurator : IOnCentralizedConfigRefreshable
    {
        private readonly IStorage storage;
        private readonly ICommonStorageOperations commonStorageOperations;

        public SisIntegrityBackgroundTaskConfigurator(IStorage storage, ICommonStorageOperations commonStorageOperations)
        {
            this.storage = storage;
            this.commonStorageOperations = commonStorageOperations;
        }

        public void OnConfigurationRefresh(object sender, EventArgs e)
        {
            bool enabled = ConfigEnvironment.GetConfigBool(ConfigParameter.EnableBackgroundSisIntegrity, true);
            storage.RunUpdate(session =>
                {
                    foreach (WorkQueueEntity task in commonStorageOperations.GetTasks(session, new[] {(short) WorkTasks.SisIntegrityBackgroundTask}))
                    {
                        task.ImmediateAction = enabled ? WorkQueueEntityAction.None : WorkQueueEntityAction.Pause;
                        session.Update(task);
                    }
                });
        }
    }
}
