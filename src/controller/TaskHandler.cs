/*
 * Drives the agent's work cycle, from configuration notice to task dispatch. Change notices and
 * profile requests are queued onto a trigger thread. On that thread ExecuteGetConfig fetches each
 * config type from the server and routes it to its handler. It then calls ExecuteUpdateTasks,
 * which uses the m*Started and m*Update flags to decide which server task lists to pull into five
 * Hashtables of DTORequest objects. ProcessTasks is called from elsewhere: it walks four of those
 * tables, hands due tasks to workers from the shared NThreadPool and removes invalid ones. Each
 * table is guarded by locking the Hashtable instance itself, and the Get*Table accessors expose
 * those same instances.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.IO;

using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;

using dradaria.agent.factory;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.Communication.APC;

using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.AppProtection;
using RemoteControl;


namespace dradaria.agent.controller
{
   /// <summary>
   /// This class is the engine of the agent.
   /// </summary>
   public class TaskHandler
   {
      /// <summary>
      /// Shared by every instance. Each log call below is wrapped in an Is*Enabled test, so message
      /// strings, including the long debug dumps, are only built when that level is switched on.
      /// </summary>
      private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TaskHandler)));

      //FlagSet
      private bool mStarted;
      /// <summary>
      /// The *TaskStarted flags turn true only after the matching Update method first returns
      /// success. Each is passed as that method's changedOnly argument, which the scan, asset and
      /// Veritas fetches forward to the server. The first successful fetch therefore asks for the
      /// full list, and later ones ask for changes only. mStarted, declared above, plays the same
      /// role for ExecuteUpdateTasks as a whole.
      /// </summary>
      private bool mScanTaskStarted;
      private bool mActionTaskStarted;
      private bool mAssetTaskStarted;
      private bool mInterfaceTaskStarted;
      private bool mVeritasDiscoTaskStarted;

      /// <summary>
      /// Only read in ExecuteUpdateTasks, where it is one of three conditions (with !mStarted and
      /// mApplianceUpdate) that produce the legacy ApplianceConfig warning; nothing else depends on
      /// it.
      /// </summary>
      private bool applianceConfigurationUpdateRetry;

      //Update flag
      private bool mApplianceUpdate;
      /// <summary>
      /// These flags are set true from the matching out-parameters of isConfigRequired. Each is
      /// cleared only after its update method returns true, so a failed update stays pending and is
      /// retried on the next ExecuteUpdateTasks call. mModuleDllsUpdate works the other way: it is
      /// set once UpdateModuleDlls has run and is never cleared here, so that refresh happens once
      /// per instance.
      /// </summary>
      private bool mScanmoduleUpdate;
      private bool mScantaskUpdate;
      private bool mActiontaskUpdate;
      private bool mDiscoveryjobUpdate;
      private bool mModuleDllsUpdate;
      private bool mStatePriorityUpdate;
   
      //Task Table
      private Hashtable mTaskTable = new Hashtable();
      /// <summary>
      /// Keys are id strings. Scan tasks use TaskID, and the upgrade task shares that table. Asset
      /// tasks use AssetJobID, plus "0_Simple" and TaskID-plus-suffix keys for the one-time tasks.
      /// Interface tasks use InterfaceJobID, Veritas tasks use DiscoveryJobID, and action tasks use
      /// the built request's TaskID. Every access in this class locks the table object itself, and
      /// no method holds two table locks at once.
      /// </summary>
      private Hashtable mActionTable = new Hashtable();
      private Hashtable mAssetTaskTable = new Hashtable();
      private Hashtable mInterfaceTaskTable = new Hashtable();
      private Hashtable mVeritasDiscoTaskTable = new Hashtable();

      // reference to objects
      private NThreadPool mThreadPool;
      /// <summary>
      /// Created, started and stopped together with getConfigThread. Its only Enqueue call is in
      /// UpdateTasks.
      /// </summary>
      private dradaria.agent.framework.util.TriggeredThreadUsingDelegates updateTasksThread;

      /// <summary>
      /// A queued trigger thread whose ExecuteTask handler is ExecuteGetConfig. Each Enqueue of a
      /// ConfigType array becomes one ExecuteGetConfig call on this thread, so config fetching and
      /// the task-list refresh that follows run off the event raisers' threads.
      /// </summary>
      private dradaria.agent.framework.util.TriggeredThreadUsingDelegates getConfigThread;

      //-------------------------------------------------------------------------------

      /// <summary>
      ///  ctor.
      /// Register delegate functions with TaskRequestTableAdapter (the delegate is called from TaskRequestTableAdapter)
      ///  subscribe to NewSessionIdReceived and NewCheckConfigDataReceived
      /// </summary>
      /// <param name="pThreadPool"></param>
      public TaskHandler(NThreadPool pThreadPool)
      {
         // The pool is owned outside this class. DoWork only borrows worker threads from it and
         // relies on the pool to refuse when all are busy.
         mThreadPool = pThreadPool;

         // These are plain assignments, not subscriptions, so the adapter calls back into
         // whichever TaskHandler was constructed last. GetDTORequest answers only from the scan
         // task table; UpdateProfilesConfig queues an EndpointSecurity refresh.
         TaskRequestTableAdapter.Instance.GetDTORequestDelegateTarget = new TaskRequestTableAdapter.GetDTORequestDelegate(GetDTORequest);
         TaskRequestTableAdapter.Instance.UpdateProfilesConfigDelegateTarget = new TaskRequestTableAdapter.UpdateProfilesConfigDelegate(UpdateProfilesConfig);

         // Neither trigger thread does anything until Start is called. Enqueue calls made before
         // Start are therefore only handled once the thread runs.
         updateTasksThread = new TriggeredThreadUsingDelegates("TH Update Tasks");
         updateTasksThread.Logger = logger;

         // subscribe to the GetConfig event.
         getConfigThread = new TriggeredThreadUsingDelegates("GetConfig");
         getConfigThread.Logger = logger;
         // The handler is attached before Start, so the first queued array already has somewhere
         // to go.
         getConfigThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteGetConfig);

         // A new session id can lead to CheckConfigAdapter.CheckConfig being called, subject to
         // the status test in OnNewSessionIdReceived. New check-config data is queued straight
         // onto getConfigThread.
         StatusMachine.Instance.NewSessionIdReceived += new NewSessionIdReceivedEventHandler(OnNewSessionIdReceived);
         CheckConfigAdapter.Instance.NewCheckConfigDataReceived += new CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler(OnNewCheckConfigDataReceived);
      }

      /// <summary>
      /// This destructor should provoke cleanup if this object gets GC'ed
      /// </summary>
      ~TaskHandler()
      {
         // Removing with a freshly built delegate works because delegates compare equal when they
         // have the same target object and method, so this detaches the handler attached in the
         // constructor.
         StatusMachine.Instance.NewSessionIdReceived -= new NewSessionIdReceivedEventHandler(OnNewSessionIdReceived);
      }

      /// <summary>
      /// Event Handler for NewCheckConfigDataReceived. We merely extend the config update function by passing on the data to the
      ///   ExecuteGetConfig function to process.
      /// </summary>
      /// <param name="configTypes">List of ConfigTypes to process</param>
      /// <param name="isXMPP">bool indicating if we received it via XMPP</param>
      private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP)
      {
         // Runs on whatever thread raises the event and only queues the array, so the raiser is
         // not held up by server calls or task-list updates.
         if(logger.IsWarnEnabled)logger.Warn("OnNewCheckConfigDataReceived - begin");

         // Hand the event off to the trigger thread to handle.
         getConfigThread.Enqueue(configTypes);

         if(logger.IsWarnEnabled)logger.Warn("OnNewCheckConfigDataReceived - end");
      }

      /// <summary>
      /// Reached through the delegate registered with TaskRequestTableAdapter. A one-element array
      /// makes ExecuteGetConfig refetch only the EndpointSecurity config. ExecuteGetConfig still
      /// raises the Appliance ConfigUpdated and runs ExecuteUpdateTasks afterwards, as for any
      /// batch.
      /// </summary>
      public void UpdateProfilesConfig()
      {
         if(logger.IsInfoEnabled) logger.Info("UpdateProfilesConfig - begin");

         // Hand the event off to the trigger thread to handle.
         getConfigThread.Enqueue(new CheckConfigAdapter.ConfigType[]{CheckConfigAdapter.ConfigType.EndpointSecurity});
         
         if(logger.IsInfoEnabled)logger.Info("UpdateProfilesConfig - end");
      }
       
      
      /// <summary>
      /// ConfigUpdated is raised once per config type that ProcessConfigType finishes without
      /// exception. It is raised once more with ConfigType.Appliance after the whole batch, so
      /// subscribers see Appliance even when the batch did not contain it.
      /// </summary>
      internal delegate void ConfigUpdatedEventHandler(CheckConfigAdapter.ConfigType configType);
      
      /// <summary>
      /// This delegate is provided to inform external actors that some config data has
      /// been received.
      /// </summary>
      internal event ConfigUpdatedEventHandler ConfigUpdated;
      
      
      /// <summary>
      /// This method handles retrieving and dealing with config data relating to
      /// any config type.
      /// </summary>
      /// <param name="arg"></param>
      private void ExecuteGetConfig(object arg)
      {
         // Runs on getConfigThread with the array queued by one of the handlers above. For the
         // array [Appliance, ScanTask] it fetches and handles Appliance, then ScanTask, raising
         // ConfigUpdated for each that succeeds. It then raises ConfigUpdated(Appliance) again and
         // calls ExecuteUpdateTasks, which sees ScanTask in the array. The finally block only
         // logs, so exceptions from the event raise or the task update leave this method.
         if (logger.IsWarnEnabled) logger.Warn("ExecuteGetConfig - begin");
         try
         {

            // This explicit cast throws InvalidCastException for any other argument type. A null
            // argument passes the cast and is handled by the check below.
            CheckConfigAdapter.ConfigType[] configTypes = (CheckConfigAdapter.ConfigType[])arg;

            if(configTypes == null)
            {
               if(logger.IsErrorEnabled)logger.Error("arg is null - should be a non-null CheckConfigAdapter.ConfigType[].");
               return;
            }

            if(logger.IsDebugEnabled)
            {
               logger.Debug("Handling the NewCheckConfigDataReceived event with the following config types:");
               foreach(CheckConfigAdapter.ConfigType configType in configTypes)
               {
                  if(logger.IsDebugEnabled) logger.Debug(" - " + configType);
               }
            }

            // Types are handled in array order, one server round trip each. ProcessConfigType
            // catches its own exceptions, so one failing type does not stop the ones after it.
            foreach(CheckConfigAdapter.ConfigType nextConfigType in configTypes)
            {
               ProcessConfigType(nextConfigType);
            }

            if(logger.IsDebugEnabled) logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
            // Raise a cross appdomain ConfigUpdated event, so that external actors can receive the
            //   updated config data
            ConfigUpdated(CheckConfigAdapter.ConfigType.Appliance);

            if(logger.IsDebugEnabled) logger.Debug("ExecuteGetConfig - now calling ExecuteUpdateTasks.");
            // The same array goes on so ExecuteUpdateTasks can compare a ScanTask entry with the
            // server's scantask flag. This line is reached even if every type above failed,
            // because those failures never leave ProcessConfigType.
            ExecuteUpdateTasks(configTypes);
         }
         finally
         {
            if (logger.IsWarnEnabled) logger.Warn("ExecuteGetConfig - end"); 
         }
      }
      
      
      /// <summary>
      /// Fetches one config type by its enum name and dispatches the result to the handler for that
      /// type. A null reply is logged and returns without raising ConfigUpdated. Types with no
      /// branch below, such as AV1Protection, are still fetched, logged and announced through
      /// ConfigUpdated. Any exception, from the server call or from a handler that does not catch,
      /// is logged by message only and suppresses the event for that type.
      /// </summary>
      private void ProcessConfigType(CheckConfigAdapter.ConfigType nextConfigType)
      {
         try
         {
            // GetConfig takes an array of type names; only one is requested here, so pConfigList
            // holds that type's entries only.
            T_Config[] pConfigList = ServerProxy.Instance.GetConfig(new string[] { nextConfigType.ToString() });

            if (pConfigList == null)
            {
               if (logger.IsWarnEnabled) logger.WarnFormat("Null config data received for config type {0}.", nextConfigType);
               return;
            }

            // The AV1Protection and EndpointSecurity payloads are kept out of the debug dump.
            // Every other type is printed in full through T_ConfigArray_ToString, which masks only
            // the Exchange password key.
            if (nextConfigType == CheckConfigAdapter.ConfigType.AV1Protection ||
               nextConfigType == CheckConfigAdapter.ConfigType.EndpointSecurity)
            {
               if (logger.IsDebugEnabled) logger.Debug("Not showing the AV1 Config items for now.");
            }
            else
            {
               if (logger.IsDebugEnabled) logger.DebugFormat("Here are the T_Config values returned from ApplianceGetConfig for {0}:", nextConfigType.ToString());
               if (logger.IsDebugEnabled) logger.Debug(T_ConfigArray_ToString(pConfigList));
            }


            // These are independent if statements rather than else-if, but each compares against a
            // different single value, so at most one handler runs per call.
            if (nextConfigType == CheckConfigAdapter.ConfigType.Appliance)
            {
               DealWithApplianceData(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.EndpointSecurity)
            {
               DealWithEndpointSecurityConfig(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.RemoteSupportManager)
            {
               DealWithRSMConfigType(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.VNC)
            {
               DealWithVNCConfigType(pConfigList);
            }

            // The three WSUS types and WUA hand the raw T_Config array to static managers. Unlike
            // the DealWith* wrappers, exceptions from these reach the catch below and stop
            // ConfigUpdated from being raised.
            if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSGroupConfig)
            {
               WSUSManager.WSUSConfigManager.GenerateWSUSGrpConfig(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSServerConfig)
            {
               WSUSManager.WSUSConfigManager.GenerateWSUSServerConfig(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.WSUSPatchApproval)
            {
               WSUSManager.WSUSConfigManager.SubmitPatchApprovals(pConfigList);
            }

            if (nextConfigType == CheckConfigAdapter.ConfigType.WUA)
            {
               WUAManager.WUAConfigManager.GenerateConfigData(pConfigList);
            }

            // The DealWith* methods catch their own exceptions, so for Appliance,
            // EndpointSecurity, RSM and VNC this event fires even when the handler failed
            // internally.
            if (logger.IsDebugEnabled) logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
            // Raise a cross appdomain ConfigUpdated event, so that external actors can receive the
            //   updated config data
            ConfigUpdated(nextConfigType);
         }
         catch (Exception exE)
         {
            // Only exE.Message is logged, not the stack trace; the type name is concatenated into
            // the format string ahead of the {0} placeholder.
            if (logger.IsErrorEnabled) logger.ErrorFormat(" **** ERROR: Failed to process config type: " + nextConfigType.ToString() + "  ERROR: {0}", exE.Message);
         }
      } // ProcessConfigType

      /// <summary>
      /// This code executes when we are dealing with RSM config.
      /// </summary>
      /// <param name="rsmConfigData"></param>
      private void DealWithRSMConfigType(T_Config[] rsmConfigData)
      {
         // Forwards the data to the RemoteControlMainentance singleton. Exceptions are logged with
         // their stack and not rethrown, so ProcessConfigType still raises ConfigUpdated for
         // RemoteSupportManager.
         try
         {
            if (logger.IsInfoEnabled) logger.Info("DealWithRSMConfigType - begin");
            RemoteControlMainentance.Instance.DealWithRSMConfigType(rsmConfigData);
         }
         catch (Exception exE)
         {
            if (logger.IsErrorEnabled ) logger.Error("DealWithRSMConfigType - Exception caught: ", exE);
         }
         finally
         {
            if (logger.IsInfoEnabled) logger.Info("DealWithRSMConfigType - end");
         }
      }

      /// <summary>
      /// Same pattern as DealWithRSMConfigType, forwarding to the VNC handler of the same
      /// singleton. Failures are logged and swallowed.
      /// </summary>
      private void DealWithVNCConfigType(T_Config[] vncConfigData)
      {
         try
         {
            if (logger.IsInfoEnabled) logger.Info("DealWithVNCConfigType - begin");
            RemoteControlMainentance.Instance.DealWithVNCConfigType(vncConfigData);
         }
         catch (Exception exE)
         {
            if (logger.IsErrorEnabled) logger.Error("DealWithVNCConfigType - Exception caught: ", exE);
         }
         finally
         {
            if (logger.IsInfoEnabled) logger.Info("DealWithVNCConfigType - end");
         }
      }

      /// <summary>
      /// Only the first element of the array is used, and its complexValues are the entries.
      /// ProbeList entries are parsed into probe repository endpoints and applied separately. Every
      /// other keyed entry becomes a key/first-value pair, and all pairs go to
      /// AgentConfigManager.UpdateApplianceConfig in one call at the end. A null or empty array
      /// does nothing, and UpdateApplianceConfig is not called at all.
      /// </summary>
      private void DealWithApplianceData(T_Config[] applianceConfigData)
      {
         if(logger.IsInfoEnabled) logger.Info("DealWithApplianceData - begin");
         try
         {
            // Element 0 must have non-null complexValues. Otherwise the foreach throws, the outer
            // catch logs it, and no appliance values are applied for this batch.
            if (applianceConfigData != null && applianceConfigData.Length > 0)
            {
               List<T_ConfigValue> pConfig = new List<T_ConfigValue>();

               // We'll extract the Probe Repository Endpoints
               foreach (T_Config pCfg in applianceConfigData[0].complexValues)
               {
                  // ProbeList gets its own try block, so a malformed probe list is logged while
                  // the remaining keys in the batch are still collected.
                  if ((pCfg.key1 != null) && (pCfg.key1 == "ProbeList"))
                  {
                     try
                     {
                        /*
                         * <Config Zombie="False">
                         *  <Key1>ProbeList</Key1>
                         *  <ItemType>appliances</ItemType>
                         *  <AgentType>0</AgentType>
                         *  <ValueType>probelist</ValueType>
                         *  <ComplexValues>
                         *    <Config Zombie="False">
                         *      <ItemType>appliances</ItemType>
                         *      <AgentType>0</AgentType>
                         *      <ValueType>probe</ValueType>
                         *      <ComplexValues>
                         *        <Config Zombie="False">
                         *          <Key1>uri</Key1>
                         *          <Values>
                         *            <string>10.10.2.84</string>
                         *          </Values>
                         *          <AgentType>0</AgentType>
                         *        </Config>
                         *        <Config Zombie="False">
                         *          <Key1>token</Key1>
                         *          <Values>
                         *            <string>shhh</string>
                         *          </Values>
                         *          <AgentType>0</AgentType>
                         *        </Config>
                         *      </ComplexValues>
                         *    </Config>
                         *    <Config Zombie="False">
                         *      <ItemType>appliances</ItemType>
                         *      <AgentType>0</AgentType>
                         *      <ValueType>probe</ValueType>
                         *      <ComplexValues>
                         *        <Config Zombie="False">
                         *          <Key1>uri</Key1>
                         *          <Values>
                         *            <string>10.10.2.52</string>
                         *          </Values>
                         *          <AgentType>0</AgentType>
                         *        </Config>
                         *        <Config Zombie="False">
                         *          <Key1>token</Key1>
                         *          <Values>
                         *            <string>shhh</string>
                         *          </Values>
                         *          <AgentType>0</AgentType>
                         *        </Config>
                         *      </ComplexValues>
                         *    </Config>
                         *  </ComplexValues>
                         *</Config>
                         */
                        // Extract and parse configdata returned (probe repositories config)
                        var probeRepositoriesConfigData = new List<ProbeRepositoryEndpoint>();
                        
                        // Only grab the probe entries.
                        if (pCfg.complexValues != null && pCfg.complexValues.Length > 0 && pCfg.complexValues[0].valuetype == "probe")
                        {
                           // Matching is by position, not by search. The uri must be the first
                           // child and the token the second. A probe whose first child is not
                           // "uri" is dropped, and one with only a uri gets no AuthenticationKey.
                           // For children [uri=H, token=T] the endpoint is Host H with key T. For
                           // [token=T] nothing is added, because httpsUriProbe stays null.
                           foreach (T_Config pCfgProbe in pCfg.complexValues)
                           {
                              string httpsUriProbe = null;
                              // Nothing in the probe entry overrides this, so every endpoint built
                              // here gets the same port.
                              int httpsPortProbe = 10004; // Default port value
                              string authCodeProbe = null;

                              // /*probe*/Config/ComplexValues => <Config Zombie="False">
                              if (pCfgProbe.complexValues[0].key1 == "uri")
                              {
                                 // Only the first value is read; an empty values array throws,
                                 // which the ProbeList catch below logs and the whole probe list
                                 // is abandoned.
                                 httpsUriProbe = pCfgProbe.complexValues[0].values[0];
                              }

                              if (pCfgProbe.complexValues.Length > 1 && pCfgProbe.complexValues[1].key1 == "token")
                              {
                                 authCodeProbe = pCfgProbe.complexValues[1].values[0];
                              }

                              if (httpsUriProbe != null)
                              {
                                 // Build ProbeRepositoryEndpoint.
                                 ProbeRepositoryEndpoint endpointProbe = new ProbeRepositoryEndpoint();
                                 endpointProbe.Host = httpsUriProbe;
                                 endpointProbe.Port = httpsPortProbe;

                                 if (authCodeProbe != null)
                                 {
                                    endpointProbe.AuthenticationKey = authCodeProbe;
                                 }

                                 probeRepositoriesConfigData.Add(endpointProbe);
                              }
                           }
                        }

                        // Save config data to file.
                        if (ApplianceConfig.Instance.ProbeRepositoryEndpoints == null)
                        {
                           // The endpoint list is created on first use so that SetRange always has
                           // a target. Save below then persists it with the rest of
                           // ApplianceConfig.
                           ApplianceConfig.Instance.ProbeRepositoryEndpoints = new ProbeRepositoryEndpointList();
                        }

                        // SetRange receives the parsed list even when it is empty, which happens
                        // when the first child is not a probe entry. Save runs whether or not
                        // anything changed.
                        bool wasChanged = ApplianceConfig.Instance.ProbeRepositoryEndpoints.SetRange(probeRepositoriesConfigData);
                        ApplianceConfig.Instance.Save();

                        // Only the notification depends on wasChanged. The ApplyProbeListChange
                        // call after this block runs every time with the freshly parsed array.
                        if (wasChanged)
                        {
                           // we propagate this to Endpoint Security.
                           AgentConfigManager.NotifyConfigValue("ProbeList", null);
                        }

                        // and apply this to Endpoint Security
                        EndpointSecurity.Truprevent.ApplyProbeListChange.@set(probeRepositoriesConfigData.ToArray());
                        if (logger.IsInfoEnabled)
                        {
                           logger.Info("Succesfully set the ProbeRepositoriesConfig.");
                        }
                     }
                     catch (Exception pException)
                     {
                        if (logger.IsErrorEnabled)
                        {
                           logger.Error("Exception caught trying to get/set the ProbeRepositoriesConfig: ", pException);
                        }
                     }

                     // This continue keeps ProbeList out of the generic key/value path below, so
                     // it never reaches UpdateApplianceConfig.
                     continue;
                  } // Probe Discovery

                     // otherwise
                  if (pCfg.key1 != null)
                  {
                     // Each plain entry must have at least one value. An empty or null values
                     // array throws into the outer catch, and UpdateApplianceConfig is then
                     // skipped for every key in this batch.
                     T_ConfigValue jT_ConfigValue = new T_ConfigValue();
                     jT_ConfigValue.pKey = pCfg.key1;
                     jT_ConfigValue.pValue = pCfg.values[0];
                     pConfig.Add(jT_ConfigValue);
                  }
                  else
                  {
                     if (logger.IsWarnEnabled) logger.Warn("Null key in received in GetConfig(appliance).");
                  }


               }

               // Runs once per batch with whatever pairs were collected. If the only entry was
               // ProbeList, an empty array is passed.
               AgentConfigManager.UpdateApplianceConfig(pConfig.ToArray());
            }
         }
         catch (Exception pException)
         {
            if (logger.IsErrorEnabled) logger.Error("Exception caught dealing with Appliance config data: ", pException);
         }
         finally
         {
            if(logger.IsInfoEnabled) logger.Info("DealWithApplianceData - end");
         }
      }

      /// <summary>
      /// This code to handle new Endpoint Security config.
      /// </summary>
      /// <param name="endpointSecurityConfigData"></param>
      private void DealWithEndpointSecurityConfig(T_Config[] endpointSecurityConfigData)
      {
         // Hands the whole array to EndPointSecurityConfiguration.create. A failure is logged and
         // swallowed, so ProcessConfigType still raises ConfigUpdated(EndpointSecurity).
         if (logger.IsWarnEnabled) logger.Warn("DealWithEndpointSecurityConfig - begin");
         try
         {
            EndpointSecurity.EndPointSecurityConfiguration.create(endpointSecurityConfigData);
         }
         catch (Exception exE)
         {
            if (logger.IsErrorEnabled) logger.Error("Exception caught calling EndPointSecurityConfig.create: ", exE);
         }


         if (logger.IsWarnEnabled) logger.Warn("DealWithEndpointSecurityConfig - end");
      }

      /// <summary>
      /// This method builds and returns a string version of an array of T_Config
      /// objects.
      /// </summary>
      /// <param name="configData">Should really not be null :)</param>
      /// <returns></returns>
      private static String T_ConfigArray_ToString(T_Config[] configData)
      {
         // Builds a multi-line dump: one "Name: value" line per non-null field, one line per value
         // followed by a blank line, then a recursive dump of complexValues. A null configData
         // makes the foreach throw. That exception is caught, and the returned text then holds
         // only the error message and stack trace.
         StringBuilder sb = new StringBuilder();
         try
         {
            // We'll concatenate each of the Key-Value pairs across the array and append a
            //  newline to each concatenated string.

            foreach (T_Config nextConfig in configData)
            {
               if (nextConfig.key1 != null)
                  sb.AppendLine("  Key1: " + nextConfig.key1);

               if (nextConfig.key2 != null)
                  sb.AppendLine("  Key2: " + nextConfig.key2);

               if (nextConfig.itemtype != null)
                  sb.AppendLine("  ItemType: " + nextConfig.itemtype);

               if (nextConfig.valuetype != null)
                  sb.AppendLine("  ValueType: " + nextConfig.valuetype);

               if (nextConfig.agenttype != null)
                  sb.AppendLine("  AgentType: " + nextConfig.agenttype);

               if (nextConfig.values != null)
               {
                  foreach (string value in nextConfig.values)
                  {
                     // Only values under this exact key are starred. Because the recursive call
                     // applies the same test, the password is also masked when it sits inside
                     // nested complexValues.
                     if (nextConfig.key1 != null && nextConfig.key1.Equals("ExchangeEmailProtectionPassword"))   // hide exchange password
                        sb.AppendLine("  Value: " + StringUtilities.ReplaceWithStars(value));
                     else
                        sb.AppendLine("  Value: " + value);
                  }
                  sb.AppendLine(); // Extra blank line.
               }

               if (nextConfig.complexValues != null)
               { // a recursive call to show each element in complexValues:
                  // Nested entries are not indented further than their parents. AppendLine adds
                  // one more line break after each nested block.
                  sb.AppendLine(T_ConfigArray_ToString(nextConfig.complexValues));
               }
            }
         }
         catch (Exception E)
         {
            // The exception ends the dump but is written into the returned text, so the debug log
            // shows whatever was built so far followed by the error.
            sb.AppendLine("Exception Caught in T_ConfigArray_ToString(...): " + E.Message);
            sb.AppendLine(E.StackTrace);
         }

         return sb.ToString();
      }


      /// <summary>
      /// Starts the GetConfig and Update Tasks trigger threads.
      /// </summary>
      public void Start()
      {
         // Starts the GetConfig thread first. If it throws, the update-tasks thread is never
         // started, and the exception is rethrown to the caller after logging.
         if(logger.IsWarnEnabled) logger.Warn("TaskHandler.Start() begin");

         try
         {
            getConfigThread.Start(); // start the queued threaded trigger.  Use Enqueue to activate the trigger.
            updateTasksThread.Start();
         }
         catch (Exception E)
         {
            if (logger.IsErrorEnabled) logger.Error("Failed starting the TaskHandler's ThriggeredThreadUsingDelegates: " + E);
            throw;
         }

         if (logger.IsWarnEnabled) logger.Warn("TaskHandler.Start() end");
      } // Start()

      public void Stop()
      {
         if(logger.IsWarnEnabled)logger.Warn("TaskHandler.Stop() begin");

         // Stops both trigger threads in the same order they were started; unlike Start, failures
         // here are not caught.
         getConfigThread.Stop();
         updateTasksThread.Stop();

         if (logger.IsWarnEnabled) logger.Warn("TaskHandler.Stop() end");
      } // Stop()

      /// <summary>
      /// Handler for NewSessionIdReceived
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="ProxyType"></param>
      private void OnNewSessionIdReceived(object sender, ServerProxyType ProxyType)
      {
         // Acts only when the agent status is TransferTaskUpdated or ConfigUpdated. The proxy-type
         // branches below only log. Every proxy type that passes the status test, including ones
         // with no branch, ends in the same CheckConfig(null) call.
         if (logger.IsInfoEnabled) logger.InfoFormat("NewSessionIdRecieved: StatusMachine.Instance.Status={0}, ProxyType={1}", StatusMachine.Instance.Status.ToString(), ProxyType.ToString());

         if ((StatusMachine.Instance.Status == AgentStatus.TransferTaskUpdated) || (StatusMachine.Instance.Status == AgentStatus.ConfigUpdated))
         {
            if (ProxyType == ServerProxyType.AssetDisco)
            {
               if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: AssestDisco");
            }
            else if (ProxyType == ServerProxyType.InterfaceDisco)
            {
               if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: InterfaceDisco");
            }
            else if (ProxyType == ServerProxyType.Type4Appliance)
            {
               if (logger.IsWarnEnabled) logger.Warn("NewSessionIdReceived: ScanTask");
            }

            CheckConfigAdapter.Instance.CheckConfig(null);
         }

      } // OnNewSessionIdReceived()

      /// <summary>
      /// Goes through the task tables, runs the tasks that are due and removes invalid tasks.
      /// </summary>
      public void ProcessTasks()
      {
         // Walks the asset, interface, scan and Veritas tables in that order. Each table's lock is
         // held while DoWork dispatches its due tasks and while the invalid entries it reports are
         // removed and cleaned up. mActionTable is not walked here. A busy thread pool ends
         // dispatch for the current table only; the next table still gets its turn.
         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.processTasks() : Begin");

         lock (mAssetTaskTable)
         {
            if (mAssetTaskTable.Count > 0)
            {

               if (logger.IsDebugEnabled) logger.DebugFormat("There are {0} tasks in Asset Disco task table.", mAssetTaskTable.Count);

               // DoWork only returns keys. Removal happens here after its enumeration has
               // finished, because changing a Hashtable while enumerating it throws.
               ArrayList invalidTaskList = DoWork(mAssetTaskTable.Values);
               foreach (string invalidTaskKey in invalidTaskList)
               {
                  if (logger.IsDebugEnabled) logger.Debug("Deleting invalid task from lists: " + invalidTaskKey);
                  try
                  {
                     // The key is TaskID plus getSufStr(), as DoWork builds it. If no entry has
                     // that key, the cast gives null, Remove does nothing, and TaskCleanUp's
                     // exception is logged by the catch below. Otherwise the entry is removed
                     // before cleanup, so a failing cleanup still leaves the task out of the
                     // table.
                     DTORequest taskParameter = ((DTORequest)mAssetTaskTable[invalidTaskKey]);
                     mAssetTaskTable.Remove(invalidTaskKey);
                     TaskCleanUp(taskParameter);
                  }
                  catch (Exception pEx)
                  {
                     if (logger.IsErrorEnabled) logger.Error(pEx);
                     if (logger.IsErrorEnabled) logger.Error("Failed to delete invalid task: " + invalidTaskKey);
                  }
               }
               invalidTaskList = null;
            }
         }

         lock (mInterfaceTaskTable)
         {
            if (mInterfaceTaskTable.Count > 0)
            {
               if (logger.IsDebugEnabled) logger.DebugFormat("There are {0} tasks in Interface Disco task table.", mInterfaceTaskTable.Count);

               ArrayList invalidTaskList = DoWork(mInterfaceTaskTable.Values);
               foreach (string invalidTaskKey in invalidTaskList)
               {
                  if (logger.IsDebugEnabled) logger.Debug("Deleting invalid task from lists: " + invalidTaskKey);
                  try
                  {
                     DTORequest taskParameter = ((DTORequest)mInterfaceTaskTable[invalidTaskKey]);
                     mInterfaceTaskTable.Remove(invalidTaskKey);
                     TaskCleanUp(taskParameter);
                  }
                  catch (Exception pEx)
                  {
                     if (logger.IsErrorEnabled) logger.Error(pEx);
                     if (logger.IsErrorEnabled) logger.Error("Failed to delete invalid task: " + invalidTaskKey);
                  }
               }
               invalidTaskList = null;
            }
         }

         lock (mTaskTable)
         {

            // The scan table count is reported on every pass, including zero, before the
            // empty-table check.
            PerfMon.Instance.SetScanTaskTableCount(mTaskTable.Count);


            if (mTaskTable.Count > 0)
            {

               if (logger.IsDebugEnabled) logger.DebugFormat("There are {0} tasks in Scan task table.", mTaskTable.Count);

               ArrayList invalidTaskList = DoWork(mTaskTable.Values);
               foreach (string invalidTaskKey in invalidTaskList)
               {
                  try
                  {
                     DTORequest taskParameter = ((DTORequest)mTaskTable[invalidTaskKey]);
                     mTaskTable.Remove(invalidTaskKey);
                     if (logger.IsDebugEnabled) logger.DebugFormat("Deleting invalid task {0} from lists.", invalidTaskKey);
                     TaskCleanUp(taskParameter);
                  }
                  catch (Exception pEx)
                  {
                     if (logger.IsErrorEnabled) logger.Error(pEx);
                     if (logger.IsErrorEnabled) logger.Error("Failed to delete the invalid task: " + invalidTaskKey);
                  }
               }
               invalidTaskList = null;
            }
         }

         lock (mVeritasDiscoTaskTable)
         {
            if (mVeritasDiscoTaskTable.Count > 0)
            {
               if (logger.IsDebugEnabled) logger.DebugFormat("There are {0} tasks in Veritas Disco task table.", mVeritasDiscoTaskTable.Count);

               ArrayList invalidTaskList = DoWork(mVeritasDiscoTaskTable.Values);
               foreach (string invalidTaskKey in invalidTaskList)
               {
                  if (logger.IsDebugEnabled) logger.Debug("Deleting invalid task from lists: " + invalidTaskKey);
                  try
                  {
                     DTORequest taskParameter = ((DTORequest)mVeritasDiscoTaskTable[invalidTaskKey]);
                     mVeritasDiscoTaskTable.Remove(invalidTaskKey);
                     TaskCleanUp(taskParameter);
                  }
                  catch (Exception pEx)
                  {
                     if (logger.IsErrorEnabled) logger.Error(pEx);
                     if (logger.IsErrorEnabled) logger.Error("Failed to delete invalid task: " + invalidTaskKey);
                  }
               }
               invalidTaskList = null;
            }
         }

         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.processTasks() : End");
      }

      /// <summary>
      /// Updates the task lists after new config data has been received.
      /// </summary>
      /// <param name="configTypes"></param>
      private void ExecuteUpdateTasks(CheckConfigAdapter.ConfigType[] configTypes)
      {
         // Refreshes the task tables after a config batch; it is called only at the end of
         // ExecuteGetConfig. On the first pass (mStarted false) it does the following in order:
         // skips isConfigRequired, sends the restarted message, loads state priority, checks
         // status, loads modules and DLLs, and fetches the full scan list. If the agent is
         // unmanaged it stops there; otherwise it fetches the asset, interface, Veritas and action
         // lists. Later passes are driven by the server's change flags and the pending m*Update
         // flags.
         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.ExecuteUpdateTasks() : Begin");

         // Copied into a List only so Contains can be used in the ScanTask test below.
         List<CheckConfigAdapter.ConfigType> pConfigTypes = new List<CheckConfigAdapter.ConfigType>();
         pConfigTypes.AddRange(configTypes);

         ServerProxy proxy = ServerProxy.Instance;

         // The server's change flags are only consulted after the first pass, because the first
         // pass fetches every list in full anyway.
         if (mStarted)//Only check changed for later IsConfigRequired call
         {
            bool appliance = false,
                 scanmodule = false,
                 scantask = false,
                 reload = false,
                 job = false,
                 actionmodule = false,
                 actiontask = false,
                 discoverymodule = false,
                 discoveryjob = false,
                 remoteexecutiontask = false,
                 StatePriority = false;

            // One server call fills all eleven flags. A false result aborts the whole update
            // further down, including the state priority and status steps, until a later batch
            // succeeds.
            bool result = proxy.isConfigRequired(out appliance,
                                                out scanmodule,
                                                out scantask,
                                                out reload,
                                                out job,
                                                out actionmodule,
                                                out actiontask,
                                                out discoverymodule,
                                                out discoveryjob,
                                                out remoteexecutiontask,
                                                out StatePriority);

            // Log trace messages.
            if (logger.IsDebugEnabled)
            {
               logger.Debug("IsConfigRequired Output:");
               logger.Debug(" appliance: " + appliance);
               logger.Debug(" scanmodule: " + scanmodule);
               logger.Debug(" scantask: " + scantask);
               logger.Debug(" reload: " + reload);
               logger.Debug(" job " + job);
               logger.Debug(" actionmodule: " + actionmodule);
               logger.Debug(" actiontask: " + actiontask);
               logger.Debug(" discoverymodule: " + discoverymodule);
               logger.Debug(" discoveryjob: " + discoveryjob);
               logger.Debug(" remoteexecutiontask: " + remoteexecutiontask);
            }

            // Only flags that came back true are copied into fields. A false never clears a
            // pending flag, so work left over from an earlier failed update stays queued. The
            // appliance flag is ignored here because ProcessConfigType already handled appliance
            // data.
            if (result)
            {
               // Appliance data has already been received, so we'll ignore it here.

               if (scanmodule)
               {
                  mScanmoduleUpdate = scanmodule;
               }

               // We will use the ScanTask config changed boolean here.
               if (pConfigTypes.Contains(CheckConfigAdapter.ConfigType.ScanTask) || scantask)
               {
                  // XOR is true when exactly one source reports a ScanTask change. For example,
                  // CheckConfig lists ScanTask while isConfigRequired says scantask = false. That
                  // mismatch is only logged; either source alone is enough to set mScantaskUpdate
                  // below.
                  if (pConfigTypes.Contains(CheckConfigAdapter.ConfigType.ScanTask) ^ scantask)
                  {
                     if (logger.IsErrorEnabled)
                     {
                        logger.Error("One of CheckConfig and the legacy IsConfigRequired is set for ScanTask, but not both!");
                        if (pConfigTypes.Contains(CheckConfigAdapter.ConfigType.ScanTask) && logger.IsErrorEnabled) logger.Error("CheckConfig - ScanTask is set");
                        if (scantask && logger.IsErrorEnabled) logger.Error("IsConfigRequired - ScanTask is set");
                     }
                  }

                  if (logger.IsDebugEnabled) logger.Debug("Setting mScantaskUpdate to true so that we'll update the scan tasks.");

                  mScantaskUpdate = true;
               }


               if (actiontask)
               {
                  mActiontaskUpdate = actiontask;
               }

               if (discoveryjob)
               {
                  mDiscoveryjobUpdate = discoveryjob;
               }

               if (StatePriority)
               {
                  mStatePriorityUpdate = StatePriority;
               }

               string SystemIsConfigRequired = String.Format("Parameters from SystemIsConfigRequired() API:\r\n appliance = {0}, scanmodule = {1}, " +
                  "scantask = {2}, reload = {3}, job = {4}, actionmodule = {5}, actiontask = {6}, discoverymodule = {7}, discoveryjob = {8}, " +
                  "remoteexecutiontask = {9}, StatePriorityUpdate = {10}.",
                  appliance, scanmodule, scantask, reload, job, actionmodule, actiontask, discoverymodule, discoveryjob, remoteexecutiontask, StatePriority);
               if (logger.IsDebugEnabled) logger.Debug(SystemIsConfigRequired);
            }
            else
            {
               if (logger.IsErrorEnabled) logger.Error("SystemIsConfigRequired() API failed, ignore updating all task information.");
               return;
            }
         }

         // This block only logs. No appliance configuration is fetched in ExecuteUpdateTasks.
         if (!mStarted || mApplianceUpdate || this.applianceConfigurationUpdateRetry)
         {
            if (logger.IsWarnEnabled) logger.Warn("Legacy ApplianceConfig code activity being called.");
         }

         if (!mStarted)
         {
            // Sent once per pass while mStarted is false. If the status test below ends the pass
            // early, mStarted stays false and the message is sent again on the next batch.
            SendApplianceRestartedMsg();
         }

         // State priority is loaded on every first-pass attempt, or when the server flagged it.
         // The flag is cleared only when UpdateStatepriority got a non-null reply.
         if ((!mStarted) || mStatePriorityUpdate)
         {
            if (UpdateStatepriority())
            {
               mStatePriorityUpdate = false;
            }
         }

         // This gate comes after the restart message and state priority, so those run even when
         // the agent is in a status that skips the task lists.
         if (StatusMachine.Instance.Status != AgentStatus.TransferTaskUpdated &&
             StatusMachine.Instance.Status != AgentStatus.ConfigUpdated)
         {
            if (logger.IsInfoEnabled) logger.InfoFormat("The current Agent status is {0}. Skip updating tasks.", StatusMachine.Instance.Status);
            return;
         }

         T_MMS_Module[] moduleArray = null;
         // The module list is needed on the first pass, whenever the service-to-DLL map has not
         // been filled yet, and when the server reports a scan module change. UpdateModuleMap then
         // refreshes the map from it.
         if ((!mStarted) || (!ServiceToDllMap.Instance.IsUpdated) || mScanmoduleUpdate)
         {
            moduleArray = proxy.ListModules();
            LogModuleList(moduleArray);

            ServiceToDllMap.Instance.UpdateModuleMap(moduleArray);
         }

         // DLLs are refreshed once, at the first point where the module map is populated. After
         // that, module changes are handled through the upgrade task below rather than here.
         if ((!mModuleDllsUpdate) && (ServiceToDllMap.Instance.IsUpdated))
         {
            UpdateModuleDlls();
            mModuleDllsUpdate = true;
         }

         if (mScanmoduleUpdate)
         {
            // The array fetched above is reused when there is one. Otherwise the module list is
            // fetched again just for the upgrade comparison.
            if (moduleArray == null)
            {
               moduleArray = proxy.ListModules();
            }
            // UpdateModuleUpgradeTask returns false for a null array or on an exception, leaving
            // mScanmoduleUpdate set so the next pass tries again.
            if (UpdateModuleUpgradeTask(moduleArray))
            {
               mScanmoduleUpdate = false;
            }


         }
         moduleArray = null;

         // The first successful fetch asks for the full list (changedOnly false) and later ones
         // for changes only. Both flags change only when every returned task was queued without
         // error.
         if ((!mScanTaskStarted) || (mScantaskUpdate))
         {
            if (UpdateTaskList(mScanTaskStarted))//clear the flag only if updatetasklist for scan task success
            {
               mScanTaskStarted = true;
               mScantaskUpdate = false;
            }
         }

         // [asset all and interface discovery updates are common across devices]
         if (ApplianceConfig.Instance.IsManaged == false)
         {
            // An unmanaged agent still counts as started, so the next pass uses the server change
            // flags. The asset, interface, Veritas and action lists are never fetched while
            // IsManaged is false.
            mStarted = true;
            if (logger.IsInfoEnabled) logger.InfoFormat("The agent/probe is not managed. Skip updating Assetdisco & InterfaceDisco & VeritasDisco & UpdateActionTask Lists");
            return;
         }

         // The asset and interface lists are refreshed on every pass that reaches this point, not
         // only when flagged. Their started flags only switch the later requests to changed-only.
         if (UpdateAssetDiscoTaskList(mAssetTaskStarted))
         {
            mAssetTaskStarted = true;
         }

         if (UpdateInterfaceTaskList(mInterfaceTaskStarted))
         {
            mInterfaceTaskStarted = true;
         }

         // Veritas jobs are fetched on the first pass or when the server reports a discovery job
         // change. The flag is cleared only after a fully successful fetch.
         if ((!mVeritasDiscoTaskStarted) || mDiscoveryjobUpdate)
         {
            if (UpdateVeritasDiscoTask(mVeritasDiscoTaskStarted))
            {
               mVeritasDiscoTaskStarted = true;
               mDiscoveryjobUpdate = false;
            }

         }

         // Action tasks follow the same rule as the Veritas jobs, gated by the actiontask flag
         // from isConfigRequired.
         if ((!mActionTaskStarted) || mActiontaskUpdate)
         {
            if (UpdateActionTask(mActionTaskStarted))
            {
               mActionTaskStarted = true;
               mActiontaskUpdate = false;
            }
         }

         // Reached only by managed agents that passed the status gate. Failures in the individual
         // list updates above do not prevent this, because their own flags carry the retry.
         mStarted = true;

         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.ExecuteUpdateTasks() : End");
      }

      /// <summary>
      /// Obsolete with error set to true, so any code that references this method fails to compile.
      /// </summary>
      [Obsolete("Use CheckConfig stuff now", true)]
      public void UpdateTasks(Notification notification)
      {
         if (logger.IsInfoEnabled) logger.Info("updateTasks() begin");

         updateTasksThread.Enqueue(null, notification);

         if (logger.IsInfoEnabled) logger.Info("updateTasks() end");
      }//UpdateTasks

      //--------------------------------------------------
      private ArrayList /* of TaskId strings */ DoWork(ICollection values)
      {
         // Returns the keys (TaskID plus getSufStr()) of tasks to drop, and dispatches due tasks
         // along the way. The values are copied and sorted with DTORequest's own ordering. A task
         // is dropped when it is flagged for deletion or marked invalid in DataSender; that
         // DataSender mark is then cleared. A due task, or one AdditionalScanNow selects, goes to
         // a pool worker. If no worker takes it, the loop stops. With sorted [A, B, C], if A gets
         // a worker and B does not, C is not examined until the next ProcessTasks call.
         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.doWork() : Begin");
         DTORequest[] jArr_DTORequest = new DTORequest[values.Count];
         ArrayList jAL_DTORequest = new ArrayList(values);

         ArrayList invalidTaskList = new ArrayList();
         values.CopyTo(jArr_DTORequest, 0);
         List<DTORequest> dtoList = new List<DTORequest>(jArr_DTORequest);
         //sort the dto list, priority on the most past due one
         dtoList.Sort();

         foreach (DTORequest dto in dtoList)
         {
            try
            {
               int ptaskID = dto.TaskID;
               // This key format is what ProcessTasks uses to find and remove the entry. Asset
               // tasks are stored under the same kind of key, such as "0_Simple".
               string ptaskIdStr = ptaskID.ToString() + dto.getSufStr();
               if (logger.IsDebugEnabled) logger.DebugFormat("Processing Task {0}.", ptaskIdStr);

               if (dto.isFlaggedForDeletion() || DataSender.getInstance().isInvalidTask(ptaskID))
               {
                  if (logger.IsDebugEnabled) logger.DebugFormat("Added invalid task {0} into invalidTaskList.", ptaskIdStr);
                  invalidTaskList.Add(ptaskIdStr);
                  //no scan status clearance here, should be cleared if there is a task that finishes.

                  if (DataSender.getInstance().isInvalidTask(ptaskID))
                  {
                     DataSender.getInstance().removeInvalidTask(ptaskID);
                  }
               }
               else
               {
                  if (dto.scanNow() || AdditionalScanNow(dto))
                  {
                     // The patch sync flags are reset as soon as the task is chosen, before a
                     // worker is requested. They are therefore cleared even when the dispatch
                     // below fails for lack of a thread.
                     if (dto.ServiceID == 219) // 219 - PatchStatusService
                     {
                        DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                        logger.Info("Reset PatchMonitoring service scanning flag");
                     }

                     if (logger.IsDebugEnabled) logger.Debug("Requesting a thread to scan task: " + ptaskIdStr);
                     NWorkerThread idlt = mThreadPool.getWorkerThread();
                     bool succeeded = false;

                     if (idlt != null)
                     {
                        if (logger.IsDebugEnabled) logger.Debug("Retrieved a work thread to process task: " + ptaskIdStr);
                        succeeded = idlt.ProcessRequest(dto);
                     }

                     if (!succeeded)
                     {
                        // The retry interval is shown as WorkScheduler in milliseconds divided by
                        // 1000 with integer division, so 30000 is shown as 30 seconds and 1500 as
                        // 1.
                        if (logger.IsWarnEnabled) logger.WarnFormat("All threads are busy, failed to scan task {0}, will retry in {1} seconds.", ptaskIdStr, ApplianceConfig.Instance.WorkScheduler / 1000);
                        break;
                     } // was busy
                  } // scanNow()
                  else
                  {
                     if (logger.IsDebugEnabled) logger.DebugFormat("It is not time to run task {0}, waiting for the next run.", ptaskIdStr);
                  }
               }
            }
            catch (Exception E)
            {
               // A task that throws is marked as not scanning and the loop moves on, so one bad
               // request does not block the rest of the sorted list.
               dto.setScanStatus(false);
               if (logger.IsErrorEnabled) logger.Error(E, E);
            }
         }// end for each dto

         if (logger.IsDebugEnabled) logger.Debug("TaskHandler.doWork() : End");
         return invalidTaskList;
      }//DoWork


      //This is for Scan Trigger a global scan
      private bool IsPatchMonitoringServiceAllowedNow()
      {
         // Returns false only when some asset task with ServiceID 8000 and no "Simple" in its
         // suffix reports a scan in progress. It returns true otherwise, including when an
         // exception is logged. The asset table is read here without taking its lock, and the sort
         // only orders the scan so it matches DoWork.
         bool result = true;
         try
         {
            //priority for asset all job
            if (mAssetTaskTable.Count > 0)
            {
               DTORequest[] jArr_DTOR = new DTORequest[mAssetTaskTable.Values.Count];
               mAssetTaskTable.Values.CopyTo(jArr_DTOR, 0);
               List<DTORequest> jAL_DTOR = new List<DTORequest>(jArr_DTOR);
               //optimize for the scheduling
               jAL_DTOR.Sort();
               foreach (DTORequest dtor in jAL_DTOR)
               {

                  // Use ServiceID instead of DLLName to determine if PatchStatusService is enabled
                  if (dtor.ServiceID == 8000)
                  {
                     if ((!(dtor.getSufStr().Contains("Simple"))) && dtor.ScanInProgress())
                     {
                        result = false;
                        break;
                     }
                  }

               }
               jArr_DTOR = null;
               jAL_DTOR = null;
            }
         }
         catch (Exception E)
         {
            logger.ErrorFormat("IsPatchMonitoringServiceAllowedNow(): Exception: {0}", E);
         }
         return result;
      }

      private bool AdditionalScanNow(DTORequest curDTORequest)
      {
         // Gives certain services a reason to run outside their schedule, and never while the task
         // already has a scan in progress. Each branch tests a change marker kept by another
         // component. For ServiceID 219, a WUA config update returns true and clears the marker.
         // DoWork then resets the discovery patch flags when it dispatches that task.
         bool result = false;

         if (!curDTORequest.ScanInProgress())
         {
            // This test stands apart from the chain below. When the condition inside does not
            // hold, execution falls through to that chain, where neither 401 nor 405 matches, so
            // the result stays false and NewReportAvailable stays set for a later pass.
            if (curDTORequest.ServiceID == 401 || curDTORequest.ServiceID == 405) // 401 - Endpoint Security Events Service, 405 - Exchange Events Service
            {
               if (EndpointSecurity.EndpointSecurityMaintenance.Instance.NewReportAvailable)
               {
                  if (EndpointSecurity.AV1Config.Instance.EndpointSecurityInstallationStatus == EndpointSecurity.EndpointSecurityInstallationStatus.UnmanagedAgentStructure
                     || (EndpointSecurity.AV1Config.Instance.EndpointSecurityInstallationStatus == EndpointSecurity.EndpointSecurityInstallationStatus.InstallationInProgress
                            && EndpointSecurity.AV1Config.Instance.InstallationState == EndpointSecurity.InstallationStates.FailedToInstallUnknownError))
                  {
                     if (logger.IsDebugEnabled) logger.Debug("Change detected for ServiceID 401 (Endpoint Security Events Service)");
                     // The report flag is consumed here, so the same report does not start a
                     // second scan on the next pass.
                     EndpointSecurity.EndpointSecurityMaintenance.Instance.NewReportAvailable = false;
                     result = true;
                     return result;
                  }
               }
            }
            if (curDTORequest.ServiceID == 402 || curDTORequest.ServiceID == 404)
            {
                // A rescan is wanted on the task's first scan or when the Endpoint Security
                // maintenance reports installation info newer than the last scan. The last scan
                // time is stored in UTC and is converted to local time for that comparison.
                if (curDTORequest.isFirstScan() || EndpointSecurity.EndpointSecurityMaintenance.Instance.IsNewInstallationInfoAvaialable(curDTORequest.LastUTCScanTime.ToLocalTime()))
                {
                    if (logger.IsWarnEnabled) logger.WarnFormat("Change detected for ServiceID {0}, IsFirstScan = {1}", curDTORequest.ServiceID, curDTORequest.isFirstScan());
                    result = true;
                }
            }
            else if (curDTORequest.ServiceID == 403) // 403 - WSUS Status Service
            {
               if (WSUSManager.WSUSServerErrors.Instance.HasChangedReset)
               {
                  if (logger.IsDebugEnabled) logger.DebugFormat("Change detected for ServiceID 403 (WSUS Status Service), IsFirstScan = {0}", curDTORequest.isFirstScan());
                  result = true;
               }
            }
            else if (curDTORequest.ServiceID == 219) // 219 - PatchStatusService
            {
               // Either discovery finding new patch info or a WUA config update triggers the
               // rescan. Only the WUA flag is cleared and saved here; the discovery flags are
               // reset in DoWork when the task is dispatched.
               if (DiscoveryConfig.Instance.DiscoFoundNewPatchInfo ||
                  ApplianceConfig.Instance.WUAConfigUpdated)
               {
                  ApplianceConfig.Instance.WUAConfigUpdated = false;
                  ApplianceConfig.Instance.Save();
                  result = true;
                  logger.Warn("Change detected for DiscoFoundNewPatchInfo, Set the PatchStatusService to ScanNow.");
               }
            }
         }

         return result;
      }//AdditionalScanNow

      /// <summary>
      /// Obsolete with error set to true, so nothing can compile against it. Appliance values now
      /// arrive through DealWithApplianceData.
      /// </summary>
      [Obsolete("This should not be called anymore since we're supposed to get this info from GetConfig.", true)]
      private bool UpdateApplianceConfiguration()
      {
         bool result = false;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateApplianceConfiguration() : Begin");

            T_Appliance preturnobj_applianceItem = null;
            T_ConfigValue[] preturnobj_configItem = null;

            ServerProxy proxy = ServerProxy.Instance;
            proxy.getApplianceConfig(out preturnobj_applianceItem, out preturnobj_configItem);
            if (preturnobj_applianceItem != null)
            {
               if (preturnobj_configItem != null)
               {
                  if (logger.IsInfoEnabled) logger.Info("Updating appliance config file...");
                  AgentConfigManager.UpdateApplianceConfig(preturnobj_configItem);
                  preturnobj_configItem = null;
                  result = true;
               }

               preturnobj_applianceItem = null;
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateApplianceConfiguration() : End");
         }
         catch (Exception pEx)
         {
            if (logger.IsErrorEnabled) logger.Error("Failed to update appliance configuration.", pEx);
         }
         return result;
      }//UpdateApplianceConfiguration

      /// <summary>
      /// Serves the TaskRequestTableAdapter delegate. It looks only in the scan task table, by the
      /// bare TaskID string, under that table's lock. It returns null when the id is not present.
      /// </summary>
      private dradaria.agent.framework.DTORequest GetDTORequest(int taskID)// DTORequest
      {
         dradaria.agent.framework.DTORequest jDTORequest; // DTORequest
         lock (mTaskTable)
         {

            if (mTaskTable.ContainsKey(taskID.ToString()))
            {
               jDTORequest = ((dradaria.agent.framework.DTORequest)(mTaskTable[taskID.ToString()]));
            }

            else
            {
               jDTORequest = null;
            }
         }
         return jDTORequest;
      }//end of GetDTORequest


      private bool UpdateTaskList(bool changedOnly)
      {
         // Merges the server's scan tasks into mTaskTable. It never removes entries missing from
         // the reply, even on a full fetch. Each returned task replaces any entry with the same
         // id, after that entry's module has cleaned it up. Returns false if any task failed to
         // queue or the fetch threw; the other tasks are still kept. A null reply changes nothing
         // and returns true.
         bool result = true;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.UpdateTaskList() : Begin");

            ServerProxy proxy = ServerProxy.Instance;
            T_TaskConfig2[] tasks = proxy.getTaskList(changedOnly);
            if (tasks != null)
            {
               lock (mTaskTable)
               {
                  foreach (T_TaskConfig2 item in tasks)
                  {
                     // The pause applies per task while mTaskTable is locked. For 100 tasks the
                     // lock is held for at least a second, and the debug dump below adds the same
                     // again per task and per table entry.
                     Thread.Sleep(10);
                     String jStr_TaskID = item.TaskID.ToString();
                     try
                     {
                        if (logger.IsDebugEnabled) logger.Debug("Updating task " + jStr_TaskID);
                        DTORequest newDTORequest = DTORequestBuilder.BuildRequest(item);

                        // The task ids of the 401 (Endpoint Security events) and 405 (Exchange
                        // events) services are recorded in AV1Config whenever those tasks are
                        // rebuilt.
                        if (newDTORequest.ServiceID == 401)
                        {
                           EndpointSecurity.AV1Config.Instance.AVEventsServiceTaskID = newDTORequest.TaskID;
                        }

                        // Exchange events task id.
                        if (newDTORequest.ServiceID == 405)
                        {
                            EndpointSecurity.AV1Config.Instance.ExchangeEventsServiceTaskID = newDTORequest.TaskID;
                        }

                        // Hashtable.Add throws on a duplicate key, so the old entry must go first.
                        // If TaskCleanUp throws, the old entry is already removed and the new one
                        // not yet added. The catch then marks the result false, and the task is
                        // missing until a later fetch returns it.
                        if (mTaskTable[jStr_TaskID] != null)
                        {
                           DTORequest prevTask = ((DTORequest)mTaskTable[jStr_TaskID]);
                           mTaskTable.Remove(jStr_TaskID);
                           TaskCleanUp(prevTask);
                           if (logger.IsDebugEnabled) logger.DebugFormat("Remove Task {0} from queue as its parameters are changed.", jStr_TaskID);
                        }

                        mTaskTable.Add(jStr_TaskID, newDTORequest);
                        if (logger.IsDebugEnabled) logger.Debug("Added task to queue with ID: " + jStr_TaskID);
                     }
                     catch (Exception pEx)
                     {
                        result = false;
                        if (logger.IsErrorEnabled) logger.Error("Failed to queue task: " + jStr_TaskID);
                        if (logger.IsErrorEnabled) logger.Error(pEx);
                     }
                  }
                  if (logger.IsDebugEnabled)
                  {
                     try
                     {
                        String jStr_TaskConfig2Details = "Retrieved scan tasks from central server:";
                        logger.Debug(jStr_TaskConfig2Details);
                        foreach (T_TaskConfig2 item in tasks)
                        {
                           Thread.Sleep(10);
                           jStr_TaskConfig2Details = String.Format("Task ID: {0}, ServiceID: {1}, TargetURI: {2}, Parameters: ",
                              item.TaskID, item.ServiceID, item.TargetURI);
                           foreach (T_ConfigValue itemP in item.Parameter)
                           {
                              jStr_TaskConfig2Details += String.Format("({0}/{1}) ", itemP.pKey, itemP.pValue);
                           }
                           logger.Debug(jStr_TaskConfig2Details);
                        }

                        jStr_TaskConfig2Details = "All DTORequest objects in TaskTable:";
                        logger.Debug(jStr_TaskConfig2Details);
                        foreach (DTORequest item in mTaskTable.Values)
                        {
                           Thread.Sleep(10);
                           jStr_TaskConfig2Details = String.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                              item.TaskID.ToString() + item.getSufStr(), item.ServiceID, item.GetType(), item.DLLName, item.ImplementationClassName);
                           IDictionaryEnumerator itemP = item.getTaskParameter().GetEnumerator();
                           while (itemP.MoveNext())
                           {
                              jStr_TaskConfig2Details += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                           }
                           logger.Debug(jStr_TaskConfig2Details);
                        }
                        jStr_TaskConfig2Details = null;
                     }

                     catch (Exception E)
                     {
                        if (logger.IsErrorEnabled) logger.Error(E, E);
                     }

                  }
               }//lock
               tasks = null;
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.UpdateTaskList() : End");
         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to update task list.", pEx);
         }
         return result;
      }


      //Tracking each new Asset Discovery (not Veritas), Assets tasks creation/deletion
      private bool UpdateAssetDiscoTaskList(bool changedOnly)
      {
         // Keeps the asset table in step with the server's asset discovery jobs. On a probe
         // deployment it also adds a fixed "0_Simple" task. On a full fetch for a probe it adds a
         // one-time rediscovery task beside each job. Jobs are requested with the appliance id on
         // probes and with 0 otherwise. They are only requested when DiscoveryConfig has a
         // positive asset appliance id.
         bool result = true;
         try
         {
            //Build a dummy Asset task
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Probe)
            {
               lock (mAssetTaskTable)
               {
                  // The simple task is added the first time and then left alone. Later calls
                  // neither rebuild nor replace it.
                  if (!mAssetTaskTable.ContainsKey("0_Simple"))
                  {
                     DTORequest simpleAsset = DTORequestBuilder.BuildAssetDiscoRequestSimple("0", ApplianceConfig.Instance.ApplianceID);
                     if (simpleAsset != null)
                     {
                        mAssetTaskTable.Add("0_Simple", simpleAsset);
                        if (logger.IsDebugEnabled) logger.DebugFormat("Added asset task to queue with ID: {0} - 0_Simple", DTORequestBuilder.ASSET_DISCO_JOBNAME_SIMPLE);
                     }
                  }
               }
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateAssetDiscoTaskList() : Begin");

            int applianceID = 0;
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Probe)
            {
               applianceID = ApplianceConfig.Instance.ApplianceID;
            }

            // When no asset appliance id is configured, the method ends here and returns true,
            // having done no more than the simple-task step above.
            if (DiscoveryConfig.Instance.AssetDiscoApplianceID > 0)
            {
               
               ServerProxy proxy = ServerProxy.Instance;
               T_MMS_AssetJobTask[] jobTasks = proxy.getAssetDiscoJobTaskList(changedOnly, applianceID);
               if (jobTasks != null)
               {
                  lock (mAssetTaskTable)
                  {
                     foreach (T_MMS_AssetJobTask item in jobTasks)
                     {
                        String jStr_TaskID = ((item.AssetJobID).ToString());
                        try
                        {
                           DTORequest newDTORequest = DTORequestBuilder.BuildAssetDiscoRequest(item, jStr_TaskID, applianceID);

                           if (mAssetTaskTable[jStr_TaskID] != null)
                           {
                              DTORequest prevTask = ((DTORequest)mAssetTaskTable[jStr_TaskID]);
                              mAssetTaskTable.Remove(jStr_TaskID);
                              TaskCleanUp(prevTask);
                           }

                           mAssetTaskTable.Add(jStr_TaskID, newDTORequest);
                           if (logger.IsDebugEnabled) logger.Debug("Added asset task to queue with ID: " + jStr_TaskID);

                           // The one-time task is added only when changedOnly is false, keyed by
                           // its TaskID plus suffix. If that key is already in the table, Add
                           // throws after the main job was stored, and the catch marks the result
                           // false.
                           if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.Probe && !changedOnly)
                           {
                              //One time added asset disco task for rediscovery
                              DTORequest newDTORequestOnce = DTORequestBuilder.BuildAssetDiscoRequestOnce(item, jStr_TaskID, applianceID);
                              string jStr_TaskIdOnce = newDTORequestOnce.TaskID.ToString() + newDTORequestOnce.getSufStr();
                              mAssetTaskTable.Add(jStr_TaskIdOnce, newDTORequestOnce);
                              if (logger.IsDebugEnabled) logger.Debug("Added asset task to queue with ID: " + jStr_TaskIdOnce);

                           }

                        }
                        catch (Exception pEx)
                        {
                           result = false;
                           if (logger.IsErrorEnabled) logger.Error("Failed to queue disco task: " + jStr_TaskID);
                           if (logger.IsErrorEnabled) logger.Error(pEx);
                        }
                     }

                     //Add extra logging if in debug
                     if (logger.IsDebugEnabled)
                     {
                        try
                        {
                           String jStr_AssetTaskDetails = "Retrieved asset disco tasks from central server:" + System.Environment.NewLine;

                           foreach (T_MMS_AssetJobTask assetTask in jobTasks)
                           {
                              jStr_AssetTaskDetails += String.Format("Job ID: {0}, JobName: {1}, IPRange: {2}, Netmask: {3}, ScanTime: {4}, Recurring: {5}, Properties: ",
                              assetTask.AssetJobID, assetTask.JobName, assetTask.IPRange, assetTask.Netmask, assetTask.ScanTime, assetTask.Recurring);
                              foreach (T_KeyValuePair itemP in assetTask.Properties)
                              {
                                 jStr_AssetTaskDetails += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                              }

                              jStr_AssetTaskDetails += ", MIBOIDs: ";
                              foreach (T_MIBOID itemP in assetTask.MIBOIDs)
                              {
                                 jStr_AssetTaskDetails += String.Format("({0}/{1}) ", itemP.MIBOID, itemP.Value);
                              }

                              jStr_AssetTaskDetails += ", Ports: ";
                              foreach (T_DiscoverService itemP in assetTask.Ports)
                              {
                                 jStr_AssetTaskDetails += String.Format("({0}/{1}) ", itemP.ServiceName, itemP.Port);
                              }
                              jStr_AssetTaskDetails += System.Environment.NewLine;
                           }

                           logger.Debug(jStr_AssetTaskDetails);

                           jStr_AssetTaskDetails = "All DTORequest objects in AssetTaskTable:" + System.Environment.NewLine;
                           foreach (DTORequest item in mAssetTaskTable.Values)
                           {
                              jStr_AssetTaskDetails += String.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                                 item.TaskID.ToString() + item.getSufStr(), item.ServiceID, item.GetType(), item.DLLName, item.ImplementationClassName);
                              IDictionaryEnumerator itemP = item.getTaskParameter().GetEnumerator();
                              while (itemP.MoveNext())
                              {
                                 jStr_AssetTaskDetails += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                              }
                              jStr_AssetTaskDetails += System.Environment.NewLine;
                           }
                           logger.Debug(jStr_AssetTaskDetails);

                           jStr_AssetTaskDetails = null;
                        }
                        catch (Exception E)
                        {
                           if (logger.IsErrorEnabled) logger.Error(E, E);
                        }

                     }
                  }//lock
               }
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateAssetDiscoTaskList() : End");

         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to retrieve Asset Disco Task List.", pEx);
         }
         return result;
      }//UpdateAssetDiscoTaskList
      private bool UpdateInterfaceTaskList(bool changedOnly)
      {
         // Same merge pattern as the scan list, for interface jobs keyed by InterfaceJobID. It
         // only asks the server when DiscoveryConfig has a positive interface appliance id;
         // otherwise it returns true with the table unchanged.
         bool result = true;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateInterfaceTaskList() : Begin");

            if (DiscoveryConfig.Instance.InterfaceDiscoApplianceID > 0)
            {
               ServerProxy proxy = ServerProxy.Instance;
               T_InterfaceJob[] jobTasks = proxy.getInterfaceTaskList();
               if (jobTasks != null)
               {
                  lock (mInterfaceTaskTable)
                  {
                     foreach (T_InterfaceJob item in jobTasks)
                     {

                        String jStr_TaskID = (item.InterfaceJobID).ToString();
                        try
                        {


                           DTORequest newDTORequest = DTORequestBuilder.BuildInterfaceRequest(item, jStr_TaskID);

                           if (mInterfaceTaskTable[jStr_TaskID] != null)
                           {
                              DTORequest prevTask = ((DTORequest)mInterfaceTaskTable[jStr_TaskID]);
                              mInterfaceTaskTable.Remove(jStr_TaskID);
                              TaskCleanUp(prevTask);
                           }

                           mInterfaceTaskTable.Add(jStr_TaskID, newDTORequest);
                           if (logger.IsDebugEnabled) logger.Debug("Added interface task to queue with ID: " + jStr_TaskID);
                        }
                        catch (Exception pEx)
                        {
                           result = false;
                           if (logger.IsErrorEnabled) logger.Error("Failed to interface disco task: " + jStr_TaskID);
                           if (logger.IsErrorEnabled) logger.Error(pEx);
                        }
                     }

                     //Add extra logging if in debug
                     if (logger.IsDebugEnabled)
                     {
                        try
                        {
                           String jStr_Details = "Retrieved interface tasks from central server:" + System.Environment.NewLine;

                           foreach (T_InterfaceJob interfaceTask in jobTasks)
                           {
                              jStr_Details += String.Format("Job ID: {0}, CustomerID: {1}, ApplianceID: {2}, Community: {3}, DeviceID: {4}," +
                                 " DeviceURI: {5}, JobState: {6}, JobExpiry: {7}, NotifyOnFailure: {8}, NotifyOnSuccess: {9}, SNMPPort: {10}, SNMPVersion: {11}, " +
                                 "UserNotificationPreferenceID: {12}", interfaceTask.InterfaceJobID, interfaceTask.CustomerID, interfaceTask.ApplianceID, interfaceTask.Community,
                                 interfaceTask.DeviceID, interfaceTask.DeviceURI, interfaceTask.JobState, interfaceTask.JobExpiry, interfaceTask.NotifyOnFailure, interfaceTask.NotifyOnSuccess,
                                 interfaceTask.SNMPPort, interfaceTask.SNMPVersion, interfaceTask.UserNotificationPreferenceID);
                              jStr_Details += System.Environment.NewLine;
                           }

                           logger.Debug(jStr_Details);

                           jStr_Details = "All DTORequest objects in InterfaceTaskTable:" + System.Environment.NewLine;
                           foreach (DTORequest item in mInterfaceTaskTable.Values)
                           {
                              jStr_Details += String.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                                 item.TaskID, item.ServiceID, item.GetType(), item.DLLName, item.ImplementationClassName);
                              IDictionaryEnumerator itemP = item.getTaskParameter().GetEnumerator();
                              while (itemP.MoveNext())
                              {
                                 jStr_Details += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                              }
                              jStr_Details += System.Environment.NewLine;
                           }
                           logger.Debug(jStr_Details);
                        }
                        catch (Exception E)
                        {
                           if (logger.IsErrorEnabled) logger.Error(E, E);
                        }
                     }
                  }//lock
               }
            }
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateInterfaceTaskList() : End");

         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to retrieve Interface Task List.", pEx);
         }
         return result;
      } //UpdateInterfaceTaskList

      private bool UpdateActionTask(bool changedOnly)
      {
         // Merges remediation actions into mActionTable. The key is the TaskID of the built
         // request, not the ActionID used in the log lines. An existing entry under that key is
         // cleaned up and replaced.
         bool result = true;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateActionTask() : Begin");

            ServerProxy proxy = ServerProxy.Instance;
            T_Action[] actionTasks = proxy.getRemediationTaskList();
            if (actionTasks != null)
            {
               lock (mActionTable)
               {
                  foreach (T_Action item in actionTasks)
                  {
                     String jStr_TaskID = item.ActionID.ToString();
                     try
                     {
                        DTORequest newDTORequest = DTORequestBuilder.BuildActionTaskRequest(item);
                        String jStr_NewTaskID = newDTORequest.TaskID.ToString();

                        if (mActionTable[jStr_NewTaskID] != null)
                        {
                           DTORequest prevTask = ((DTORequest)mActionTable[jStr_NewTaskID]);
                           mActionTable.Remove(jStr_NewTaskID);
                           TaskCleanUp(prevTask);
                        }

                        mActionTable.Add(jStr_NewTaskID, newDTORequest);
                        if (logger.IsDebugEnabled) logger.Debug("Added action task to queue with ID: " + jStr_TaskID);
                     }
                     catch (Exception pEx)
                     {
                        result = false;
                        if (logger.IsErrorEnabled) logger.Error("Failed to action disco task: " + jStr_TaskID);
                        if (logger.IsErrorEnabled) logger.Error(pEx);
                     }
                  }

                  //Add extra logging if in debug
                  if (logger.IsDebugEnabled)
                  {
                     try
                     {
                        String jStr_ActionTaskDetails = "Retrieved action tasks from central server:" + System.Environment.NewLine;
                        foreach (T_Action Task in actionTasks)
                        {
                           jStr_ActionTaskDetails += String.Format("Action ID: {0}, ActionName: {1}, ActionType: {2}, Parameters: ",
                           Task.ActionID, Task.ActionName, Task.ActionType);
                           foreach (T_Parameter itemP in Task.Parameters)
                           {
                              jStr_ActionTaskDetails += String.Format("({0}/{1}) ", itemP.PKey, itemP.PValue);
                           }
                           jStr_ActionTaskDetails += System.Environment.NewLine;
                        }
                        logger.Debug(jStr_ActionTaskDetails);

                        jStr_ActionTaskDetails = "All DTORequest objects in ActionTable:" + System.Environment.NewLine;
                        foreach (DTORequest item in mActionTable.Values)
                        {
                           jStr_ActionTaskDetails += String.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                              item.TaskID, item.ServiceID, item.GetType(), item.DLLName, item.ImplementationClassName);
                           IDictionaryEnumerator itemP = item.getTaskParameter().GetEnumerator();
                           while (itemP.MoveNext())
                           {
                              jStr_ActionTaskDetails += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                           }
                           jStr_ActionTaskDetails += System.Environment.NewLine;
                        }
                        logger.Debug(jStr_ActionTaskDetails);

                     }
                     catch (Exception E)
                     {
                        if (logger.IsErrorEnabled) logger.Error(E, E);
                     }
                  }
               }//lock
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateActionTask() : End");

         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to retrieve Action Task List: " + pEx.Message);
         }
         return result;
      }//UpdateActionTask

      /// <summary>
      /// Get more recent DLLs from server if there are new ones.
      /// </summary>
      private void UpdateModuleDlls()
      {
         // Runs once, from ExecuteUpdateTasks, after the module map is populated. For each module
         // whose file name resolves inside the modules folder, a missing DLL is downloaded. Then
         // the file version is compared with the version the server declares, and the DLL is
         // downloaded again if the server's is newer. An exception anywhere, such as a version
         // string Version cannot parse, ends the whole pass and is logged.
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateModuleDlls() : Begin");

            Hashtable moduleMap = ServiceToDllMap.Instance.getModuleMap();

            Hashtable dllHash = new Hashtable();
            foreach (T_MMS_Module module in moduleMap.Values)
            {
               if (dllHash[module.Filename] == null)
               {
                  string applicationFile = GetModuleFilePath(module.Filename);
                  if (applicationFile == null)
                  {
                     if (logger.IsWarnEnabled) logger.WarnFormat("The module file name {0} does not resolve to a file in the modules folder, skipping it.", module.Filename);
                     continue;
                  }
                  if (!File.Exists(applicationFile))
                  {
                     if (logger.IsInfoEnabled) logger.InfoFormat("The module dll {0} is out of date, downloading the dll file ...", module.Filename);
                     FileDownloader.DownloadFromServer(ServiceToDllMap.Instance.getDownloadPath((Int32)module.ServiceID), applicationFile);
                  }

                  String fileVersion = FileIOHelper.FileVersion(applicationFile);
                  if (fileVersion == null) fileVersion = "0.0.0.0";
                  if (module.Version != null)
                  {
                     Version moduleVersion = new Version(module.Version);
                     Version currentVersion = new Version(fileVersion);
                     if (moduleVersion > currentVersion)
                     {
                        if (logger.IsInfoEnabled) logger.InfoFormat("The module dll {0} is out of date, downloading the dll file ...", module.Filename);
                        FileDownloader.DownloadFromServer(ServiceToDllMap.Instance.getDownloadPath((Int32)module.ServiceID), applicationFile);
                     }
                  }//end if
                  dllHash.Add(module.Filename, fileVersion);
               }//end if                   
               dllHash.Clear();
            }//end foreach

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateModuleDlls() : End");

         }
         catch (Exception pEx)
         {
            if (logger.IsErrorEnabled) logger.Error("Failed to update module dlls.", pEx);
         }
      }//UpdateModuleDlls


      /// <summary>
      /// Returns the path of a module file in the modules folder, or null if the name points elsewhere.
      /// </summary>
      private static string GetModuleFilePath(string fileName)
      {
         // Resolves the name against the modules folder that sits beside the application base
         // directory. For "a.dll" the full path lies inside that folder and the combined path is
         // returned. For "..\\a.dll" it resolves to the base directory's parent and null is
         // returned. For an empty name the full path equals the folder itself, and the length test
         // rejects it.
         string applicationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ("..\\modules\\" + fileName));
         string modulesDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\modules\\"));
         string fullPath = Path.GetFullPath(applicationFile);
         // The comparison ignores case, and the length test requires at least one character after
         // the folder prefix.
         if (fullPath.Length <= modulesDir.Length || !fullPath.StartsWith(modulesDir, StringComparison.OrdinalIgnoreCase))
         {
            return null;
         }
         return applicationFile;
      }

      private bool UpdateModuleUpgradeTask(T_MMS_Module[] moduleArray)
      {
         // Compares each module's declared version with its local DLL and queues one upgrade task
         // naming every file that is behind. For example, A declares 2.0 with 1.0 on disk and B
         // declares 1.0 with 1.0 on disk, giving an upgrade for ["A"]. A missing DLL is downloaded
         // straight away instead, and it does not appear in the upgrade list.
         bool result = true;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateModuleUpgradeTask() : Begin");

            if (logger.IsInfoEnabled) logger.Info("Preparing to create a module upgrade task ...");

            if (moduleArray == null)
            {
               if (logger.IsInfoEnabled) logger.Info("The moduleArray is empty, failed to create a module upgrade task.");
               return false;
            }

            // mTaskTable stays locked for the whole comparison, downloads of missing DLLs
            // included, because the upgrade request is added to that table.
            lock (mTaskTable)
            {

               Hashtable mNeedUpgradeHash = new Hashtable();
               Hashtable mLocalDllHash = new Hashtable();

               //For each module, compare and compile a list
               if (logger.IsInfoEnabled) logger.Info("Generating a upgrade list ...");
               foreach (T_MMS_Module module in moduleArray)
               {
                  if (mLocalDllHash[module.Filename] == null)
                  {
                     string applicationFile = GetModuleFilePath(module.Filename);
                     if (applicationFile == null)
                     {
                        if (logger.IsWarnEnabled) logger.WarnFormat("The module file name {0} does not resolve to a file in the modules folder, skipping it.", module.Filename);
                        continue;
                     }
                     if (!File.Exists(applicationFile))
                     {
                        if (logger.IsInfoEnabled) logger.InfoFormat("The module dll {0} does not exist, downloading the file ...", module.Filename);
                        FileDownloader.DownloadFromServer(module.DownloadPath, applicationFile);
                        continue;
                     }

                     String fileVersion = FileIOHelper.FileVersion(applicationFile);
                     if (fileVersion == null) fileVersion = "0.0.0.0";
                     mLocalDllHash.Add(module.Filename, fileVersion);

                  }//end if

                  if (mNeedUpgradeHash[module.Filename] == null)//not in upgrade list
                  {
                     if (module.Version != null)
                     {
                        Version curObjVersion = new Version(module.Version);
                        // An entry exists here for every module that reached this line, since
                        // names that do not resolve and missing files both leave the loop earlier
                        // with continue.
                        Version curFileVersion = new Version(mLocalDllHash[module.Filename].ToString());
                        if (curObjVersion > curFileVersion) //need version update, add to list
                        {
                           mNeedUpgradeHash.Add(module.Filename, module);
                        }
                     }
                  }//end if                   

               }//end foreach

               if (mNeedUpgradeHash.Count > 0)
               {
                  //Parsing the upgrade list into a list with Filename
                  if (logger.IsInfoEnabled) logger.Info("Faking a module upgrade task ...");



                  string[] applicationNames = new string[mNeedUpgradeHash.Count];

                  int i = 0;
                  foreach (T_MMS_Module module in mNeedUpgradeHash.Values)
                  {
                     applicationNames[i++] = module.Filename;
                  }

                  // All outdated files go into a single request. It is added only if no task with
                  // its TaskID is queued yet, so an upgrade task already waiting is not replaced
                  // by a newer list.
                  DTORequest upgradeDTO = DTORequestBuilder.BuildUpgradeTaskRequest(applicationNames);
                  if (logger.IsInfoEnabled) logger.Info("Built an upgrade task request");

                  String taskID = upgradeDTO.TaskID.ToString();
                  if (mTaskTable[taskID] == null)
                  {
                     mTaskTable.Add(taskID, upgradeDTO);
                  }
                  if (logger.IsDebugEnabled) logger.Debug("Added upgrade task to queue with ID: " + taskID);


               }

               mNeedUpgradeHash.Clear();
               mLocalDllHash.Clear();

            }//lock

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateModuleUpgradeTask() : End");

         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to create a module upgrade task.", pEx);
         }

         return result;
      }//UpdateModuleUpgradeTask


      private bool UpdateVeritasDiscoTask(bool changedOnly)
      {
         // Merges Veritas discovery jobs into mVeritasDiscoTaskTable by DiscoveryJobID, using the
         // same remove, clean up and add replacement as the other lists. Returns false if any job
         // failed or the fetch threw.
         bool result = true;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateVeritasDiscoTask() : Begin");

            ServerProxy proxy = ServerProxy.Instance;
            T_DiscoveryJobConfig[] tasks = proxy.getVeritasDiscoJobTaskList(changedOnly);
            if (tasks != null)
            {
               lock (mVeritasDiscoTaskTable)
               {
                  foreach (T_DiscoveryJobConfig item in tasks)
                  {
                     String jStr_TaskID = (item.DiscoveryJobID).ToString();
                     try
                     {
                        DTORequest newDTORequest = DTORequestBuilder.BuildVeritasDiscoTaskRequest(item, jStr_TaskID);

                        if (mVeritasDiscoTaskTable[jStr_TaskID] != null)
                        {
                           DTORequest prevTask = ((DTORequest)mVeritasDiscoTaskTable[jStr_TaskID]);
                           mVeritasDiscoTaskTable.Remove(jStr_TaskID);

                           TaskCleanUp(prevTask);
                        }

                        mVeritasDiscoTaskTable.Add(jStr_TaskID, newDTORequest);
                        if (logger.IsDebugEnabled) logger.Debug("Added Veritas Disco task to queue with ID: " + jStr_TaskID);
                     }
                     catch (Exception pEx)
                     {
                        result = false;
                        if (logger.IsErrorEnabled) logger.Error("Failed to add Veritas Disco task: " + jStr_TaskID);
                        if (logger.IsErrorEnabled) logger.Error(pEx);
                     }
                  }

                  //Add extra logging if in debug
                  if (logger.IsDebugEnabled)
                  {
                     try
                     {
                        String VeritasTaskDetails = "Retrieved veritas disco tasks from central server:" + System.Environment.NewLine;

                        foreach (T_DiscoveryJobConfig veritasTask in tasks)
                        {
                           VeritasTaskDetails += String.Format("Job ID: {0}, DiscoveryID: {1}, Parameters: ",
                           veritasTask.DiscoveryJobID, veritasTask.DiscoveryID);
                           foreach (T_ConfigValue itemP in veritasTask.Configs)
                           {
                              VeritasTaskDetails += String.Format("({0}/{1}) ", itemP.pKey, itemP.pValue);
                           }
                           VeritasTaskDetails += System.Environment.NewLine;
                        }
                        logger.Debug(VeritasTaskDetails);

                        VeritasTaskDetails = "All DTORequest objects in VeritasDiscoTaskTable:" + System.Environment.NewLine;
                        foreach (DTORequest item in mVeritasDiscoTaskTable.Values)
                        {
                           VeritasTaskDetails += String.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ",
                              item.TaskID, item.ServiceID, item.GetType(), item.DLLName, item.ImplementationClassName);
                           IDictionaryEnumerator itemP = item.getTaskParameter().GetEnumerator();
                           while (itemP.MoveNext())
                           {
                              VeritasTaskDetails += String.Format("({0}/{1}) ", itemP.Key, itemP.Value);
                           }
                           VeritasTaskDetails += System.Environment.NewLine;
                        }
                        logger.Debug(VeritasTaskDetails);

                     }
                     catch (Exception E)
                     {
                        if (logger.IsErrorEnabled) logger.Error(E, E);
                     }
                  }
               }//lock
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateVeritasDiscoTask() : End");

         }
         catch (Exception pEx)
         {
            result = false;
            if (logger.IsErrorEnabled) logger.Error("Failed to retrieve Veritas Disco Task List.", pEx);
         }
         return result;
      }

      private bool UpdateStatepriority()
      {
         // Returns true only when the server sent a non-null state priority list and StatePriority
         // stored it. A null reply or an exception both return false, which keeps
         // mStatePriorityUpdate set for retry.
         bool result = false;
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateStatepriority() : Begin");

            T_TasksStateStatusPriority[] resultStatePriority = null;

            ServerProxy proxy = ServerProxy.Instance;
            proxy.getTaskStateStatusPriority(out resultStatePriority);
            if (resultStatePriority != null)
            {
               if (logger.IsInfoEnabled) logger.Info("Updating statepriority section in config file...");
               StatePriority.Instance.UpdateStatepriority(resultStatePriority);
               resultStatePriority = null;
               result = true;
            }

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.updateStatepriority() : End");
         }
         catch (Exception pEx)
         {
            if (logger.IsErrorEnabled) logger.Error("Failed to update statepriority configuration.", pEx);
         }
         return result;
      }//UpdateStatepriority

      private void SendApplianceRestartedMsg()
      {
         // Errors are logged and not passed on, so ExecuteUpdateTasks carries on with its first
         // pass even when the message was not delivered.
         try
         {
            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.SendApplianceRestartedMsg() : Begin");

            ServerProxy proxy = ServerProxy.Instance;
            proxy.SendApplianceRestartedMessage();

            if (logger.IsDebugEnabled) logger.Debug("TaskHandler.SendApplianceRestartedMsg() : End");

         }
         catch (Exception pEx)
         {
            if (logger.IsErrorEnabled) logger.Error("Failed to SendApplianceRestartedMsg.", pEx);
         }
      }//SendApplianceRestartedMsg

      public Hashtable GetScanTaskTable()
      {
         // Returns the live table, not a copy. This class locks on the table instance itself, so a
         // caller that touches the returned table should lock the same instance.
         return this.mTaskTable;
      }

      public Hashtable GetActionTaskTable()
      {
         // Live action table; mActionTable is only filled by UpdateActionTask and is not walked by
         // ProcessTasks.
         return this.mActionTable;
      }

      public Hashtable GetAssetTaskTable()
      {
         // Live asset table, including the "0_Simple" and one-time entries added on probe
         // deployments.
         return this.mAssetTaskTable;
      }

      public Hashtable GetInterfaceTaskTable()
      {
         // Live interface table, keyed by InterfaceJobID strings.
         return this.mInterfaceTaskTable;
      }

      public Hashtable GetVeritasDiscoTaskTable()
      {
         // Live Veritas discovery table, keyed by DiscoveryJobID strings.
         return this.mVeritasDiscoTaskTable;
      }

      private void TaskCleanUp(DTORequest taskParameter)
      {
         // Gets a module instance for the task's DLL and class from InstanceFactory and lets it
         // release the task. Exceptions, including a null task or module, propagate to the caller,
         // whose catch logs them.
         Hashtable jHT_ParaMap = taskParameter.getTaskParameter();
         int ptaskId = taskParameter.TaskID;
         string pImplementationClassName = taskParameter.ImplementationClassName;

         NBaseModule module = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName, pImplementationClassName);
         module.CleanUp(taskParameter);
      }

      /// <summary>
      /// Log a list of modules and their versions to the debug log.
      /// </summary> 
      private void LogModuleList(T_MMS_Module[] moduleArray)
      {
         // Does nothing unless debug logging is on. When a file name appears several times, only
         // the version of its first occurrence is listed.
         if (logger.IsDebugEnabled)
         {
            Hashtable jHash_ModuleVersion = new Hashtable();

            logger.DebugFormat("Module List:");
            foreach (T_MMS_Module module in moduleArray)
            {
               if (jHash_ModuleVersion.Contains(module.Filename) == false)
               {
                  jHash_ModuleVersion.Add(module.Filename, module.Version);
               }
            }

            foreach (String key in jHash_ModuleVersion.Keys)
            {
               logger.DebugFormat(key + " - " + jHash_ModuleVersion[key]);
            }
         }
      }//LogModuleList

   }//TaskHandler
}
