using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.Management;

namespace elviNo {
    public partial class Service1 : ServiceBase {
		lanleVoSecurityAgent securityAgent = null;
		bool isAgentStarted = false;
		bool m_serviceStopping = false;
		System.Timers.Timer mobileCheckRetryTimer = new System.Timers.Timer();

		Thread registrationIntervalThread = null;
		Thread systemProxyAndCaptivePortalThread = null;
		Thread heartbeatThread = null;
		Thread userNameThread = null;
		Thread mitmRootCaInstallationThread = null;
		Thread serviceThread = null;

        public Service1 () {
            InitializeComponent ();
            this.CanHandleSessionChangeEvent = true;
        }

        //ON NETWORK ADDRESS CHANGE
        private void NetworkAddressChanged(object sender, EventArgs e) {
			Logger.log(2, "Network address change detected...");
			doCloudRegistration();
		}
        //ON NETWORK AVAILABILITY CHANGE
        void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
			Logger.log(2, "Detected Network Availability Change.");
			if (e.IsAvailable) {
				Logger.log(2, "Network Available");
				doCloudRegistration();
			} else {
				Logger.log(2, "Network Unavailable");
			}
		}

        public void appInit(string[] args) {
            OnStart(args);
        }

        protected override void OnStart(string[] args) {
            Logger.init();
            serviceThread = new Thread(new ThreadStart(serviceInit));
			serviceThread.Start();
        }

		public void serviceInit() {
			try {
				while (!isAgentStarted && !m_serviceStopping) {
						serviceRun();
						if (!isAgentStarted) {
							Logger.log(1, "Failed Starting Cloud Connector. Will try again in 1 seconds");
							Thread.Sleep(1000);
						}
				}
			} catch (ThreadInterruptedException) {
				Logger.log(1, "Cloud Connector start thread shutting down.");
			}
		}

		public void serviceRun() {
			if (isAgentStarted) {
				return;
			}

			Logger.log(1, "Cloud Connector starting (Version: " + Constants.version + ")...");
			try {
				if (securityAgent != null) {
					securityAgent.Dispose();
				}
				securityAgent = new lanleVoSecurityAgent();
			} catch (Exception e) {
				Logger.log(2, "Something went wrong while loading Cloud Connector " + e);
				return;
			}

			Logger.log(1, "Cloud Connector created.");

			if (!Settings.loadSettings(securityAgent)) {
				Logger.log(1, "Failed to load parameters! Cloud Connector not started.");
				return;
			}


			NetUtils.init();
			CertUtils.init();

			if (Settings.m_delayStartSeconds > 0) {
				Logger.log(1, "Delaying start by " + Settings.m_delayStartSeconds + " seconds.");
				Thread.Sleep(Settings.m_delayStartSeconds * 1000);
			}

			Logger.log(1, "Starting Cloud Connector...");

			if (Settings.m_runtimeMode != Constants.RUNTIME_MODE_VPN) {
				int componentsToDisable = Settings.m_disabledComponents == -1 ? 0 : 1;
				bool started = false;
				while (!started) {
					Logger.log(1, "Initializing Cloud Connector");

					try {
						started = securityAgent.start(Constants.version, Settings.m_outsideNetworkIp,
								Settings.m_blockOnCommFailure, Settings.m_validateSsl, Settings.m_sslCertDirectory, Settings.m_sslCaFile,
								Settings.m_blockPageUrl, OSUtils.getComputerName(), Settings.m_hardwareId, Settings.m_username, Settings.m_groups,
								Settings.m_gatewayHost, Settings.m_gatewayPort, Settings.m_gatewaySslPort, Settings.m_securityKey, Settings.m_enforceLocalSafeSearch,
								Settings.m_bypassPrivateSubnets, Settings.m_urlCacheSize, Settings.m_cacheExpirationMinutes, Settings.m_enableCleanImageSearch,
								Settings.m_useHttpTunneling, Settings.m_sslCompatability, Settings.m_outlook365Bypass, Settings.m_webExBypass, 
								Settings.m_alwaysLocal, 
								Settings.m_localSslAgent, Settings.m_localGatewayHost, Settings.m_localGatewayPort, Settings.m_localGatewaySslPort, 
								Settings.m_localGatewaySecurityKey, Settings.m_useSsl, componentsToDisable, Settings.m_runtimeMode, 
								Settings.m_computerOverridesUser, 
								Settings.m_debugLevel, Settings.m_additionalGatewaySubnets, Settings.m_proxyOverride, Settings.m_encryption_registration,
								Settings.m_ipBypassList, Settings.m_ipBlockList, Settings.m_appBypassList, Settings.m_appBlockList, 
								Settings.m_sha256BlockList,
								Settings.m_transparentTunnelPortRangesList, 
								Settings.m_transparentTunnelAppExclusionList, Settings.m_cachedMacAddress, Settings.m_terminalServerMode, 
								Settings.m_uuid, Settings.m_osName, Settings.m_redirectAllPorts,
								Settings.m_blockUdp, Settings.m_displayDiagInfo,
								Settings.m_cloudRegistrationUseSsl, Settings.m_cloudRegistrationPort, Settings.m_cloudRegistrationSslPort
							);
					} catch (Exception e) {
						Logger.log(2, "Something went wrong while loading Cloud Connector " + e);
						return;
					}

					if (!started) {
						Logger.log(1, "Failed to start Cloud Connector. Will retry in 5 seconds.");
						ProxyUtils.disableSystemProxy(securityAgent);
						Thread.Sleep(5000);
					} else {
						Logger.log(1, "Cloud Connector initialized and started.");
						break;
					}
				}
				OSUtils.configureDisabledComponents();
			}

			if (Settings.isProxyBasedRuntimeMode()) {
				mitmRootCaInstallationThread = new Thread(new ThreadStart(installMitmRootCertificates));
				mitmRootCaInstallationThread.Start();

				if (Settings.m_terminalServerMode) {
					System.Collections.IList userAuthTokens = RegistryUtils.getAllUserAuthTokens();
					foreach (UserAuthToken userAuthToken in userAuthTokens) {
						securityAgent.setProxyAuthorizationToken(userAuthToken.getUsername(), userAuthToken.getAuthToken());
					}
				} else {
					String username = Settings.m_username;
					String authToken = RegistryUtils.getAuthTokenForUser(username, "", false);
					if (!string.IsNullOrWhiteSpace(authToken)) {
						securityAgent.setProxyAuthorizationToken(username, authToken);
					} else {
						doCloudRegistration();
					}
				}

				if (!ProxyUtils.isSystemProxyProperlyConfigured()) {
					ProxyUtils.enableSystemProxy(securityAgent);
				}

				registrationIntervalThread = new Thread(new ThreadStart(startRegistrationInterval));
				registrationIntervalThread.Start();
			} else {
				ProxyUtils.disableSystemProxy(securityAgent);

				mobileCheckRetryTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnMobileCheckRetryEvent);
				mobileCheckRetryTimer.AutoReset = false;
				mobileCheckRetryTimer.Enabled = false;
				mobileCheckRetryTimer.Interval = 5000;
				NetUtils.checkIfMobile(securityAgent, mobileCheckRetryTimer);
			}

			systemProxyAndCaptivePortalThread = new Thread(new ThreadStart(MonitorSystemProxyAndCaptivePortal));
			systemProxyAndCaptivePortalThread.Start();

			lock (Settings.eventInitLock) {
				if (!Settings.eventsInitialized) {
					//NETWORK MONITORING
					System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged
						+= NetworkAvailabilityChanged;
					System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged
						+= NetworkAddressChanged;

					if (!Settings.isProxyBasedRuntimeMode()) {
						if (Settings.m_heartbeatIntervalSeconds > 0 && Settings.m_alwaysLocal == 0) {
							Logger.log(2, "Launching heartbeat thread with heart beats every " + Settings.m_heartbeatIntervalSeconds + " second(s)");

							heartbeatThread = new Thread(new ThreadStart(sendHeartbeats));
							heartbeatThread.Start();
						}
					} else {
						securityAgent.updateMobileStatus(1);
					}

					userNameThread = new Thread(new ThreadStart(monitorUserName));
					userNameThread.Start();

					Settings.eventsInitialized = true;
				}
			}

			isAgentStarted = true;
		}

		public void startRegistrationInterval() {
			try {
				if (!Settings.isProxyBasedRuntimeMode()) {
					return;
				}

				int regIntervalMillis = 0;
				if (Settings.m_registrationInterval > 0) {
					regIntervalMillis = Settings.m_registrationInterval * 1000;
				} else {
					Logger.log(4, "Registration monitor will not be started as it is disabled in the settings.");
					doCloudRegistration();
					return;
				}
				Logger.log(4, "Registration monitor started");
				while (true) {
					doCloudRegistration();

					if (Settings.m_successfullyRegisteredWithCloud) {
						Thread.Sleep(regIntervalMillis);
					} else {
						//Only sleep for 2 seconds if there is a registration error.
						if (regIntervalMillis > 2000) {
							Thread.Sleep(2000);
						} else {
							Thread.Sleep(regIntervalMillis);
						}
					}
				}
			} catch {
				Logger.log(1, "Cloud registration thread shutting down.");
			}
		}

		public void installMitmRootCertificates() {
			try {
				Logger.log(1, "Installing MITM Root CAs");
				if (!string.IsNullOrWhiteSpace(Settings.m_mitmCaCert)) {
					OSUtils.installBase64EncodedRootCertificate(Settings.m_mitmCaCert);
				}

				if (!string.IsNullOrWhiteSpace(Settings.m_mitmPemFilePath)) {
					securityAgent.importMitmRootCertificateToOtherStores(Settings.m_mitmPemFilePath);
				}
				Logger.log(1, "Done installing MITM Root CAs");
			} catch (Exception e) {
				Logger.log(1, "Exception installing MITM Root CAs: " + e);
			}
		}

		public void monitorUserName() {
			try {
				if (Settings.m_terminalServerMode) {
					return;
				}

				int userNameMonitorIntervalMillis = Constants.USERNAME_MONITOR_INTERVAL_SECONDS * 1000;
				Logger.log(2, "Monitoring username every  " + Constants.USERNAME_MONITOR_INTERVAL_SECONDS + " second(s)");
				while (!m_serviceStopping) {
					Logger.log(4, "Performing username check...");
					lock (Settings.m_usernameAndGroupsLock) {
						if (string.IsNullOrWhiteSpace(Settings.m_username)) {
							Logger.log(2, "Username is empty in monitor, will attempt to determine username...");
							Settings.updateLoggedOnUsernameAndGroups(securityAgent, true);
							doCloudRegistration();
						}
					}

					Thread.Sleep(userNameMonitorIntervalMillis);
				}
			} catch {
				Logger.log(1, "Username monitoring thread shutting down.");
			}
		}

		public void sendHeartbeats() {
			try {
				if (Settings.isProxyBasedRuntimeMode()) {
					return;
				}

				Logger.log(2, "Heartbeat thread started...");
				if (Settings.m_alwaysLocal > 0) {
					Logger.log(2, "Heartbeats disabled. Always local.");
					return;
				}

				while (true) {
					if (m_serviceStopping) {
						Logger.log(2, "Heartbeat thread indicated to shutdown.");
						return;
					}

					try {
						Logger.log(2, "Sending heart beat...");
						NetUtils.checkIfMobile(securityAgent, mobileCheckRetryTimer);
						Thread.Sleep(Settings.m_heartbeatIntervalSeconds * 1000);
					} catch {
						Logger.log(2, "Heartbeat thread interrupted.");
					}
				}
			} catch {
				Logger.log(1, "Heartbeat thread shutting down.");
			}
		}

		private void doCloudRegistration() {
			string computerName = OSUtils.getComputerName();

			if (Settings.m_terminalServerMode) {
				System.Collections.IList loggedOnUserSids = OSUtils.getLoggedOnUsers(true);
				foreach (String userSid in loggedOnUserSids) {
					if (!string.IsNullOrEmpty(userSid)) {
						String username = OSUtils.getUserAccountName(userSid);
						String groups = OSUtils.getGroupsForUsername(userSid, username, true);
						doCloudRegistration(username, groups, computerName);
					}
				}

				if (!string.IsNullOrWhiteSpace(Settings.m_terminalServerDefaultUsername)) {
					doCloudRegistration(Settings.m_terminalServerDefaultUsername, Settings.m_terminalServerDefaultGroup, computerName);
				}
			} else {
				doCloudRegistration(Settings.m_username, Settings.m_groups, computerName);
			}
		}

		private void doCloudRegistration(String username, String groups, String computerName) {
			try {
				Logger.log(1, "Registering with lanlevo cloud.");

				NetUtils.checkIfMobile(securityAgent, mobileCheckRetryTimer);

				Settings.m_successfullyRegisteredWithCloud = securityAgent.registerWithCloud(false, username, groups, computerName) > 0;

				if (Settings.m_successfullyRegisteredWithCloud) {
					String proxyAuthToken = securityAgent.getProxyAuthorizationToken(username);
					if (!string.IsNullOrWhiteSpace(proxyAuthToken)) {
						Settings.storeProxyAuthToken(username, proxyAuthToken);
					}

					if (string.IsNullOrEmpty(Settings.m_cachedMacAddress)) {
						Settings.m_cachedMacAddress = securityAgent.getRegistrationMacAddress();

						if (!string.IsNullOrWhiteSpace(Settings.m_cachedMacAddress)) {
							Settings.storeMacAddress(Settings.m_cachedMacAddress);

							if (Settings.m_terminalServerMode && string.IsNullOrWhiteSpace(Settings.m_terminalServerDefaultUsername)) {
								Settings.m_terminalServerDefaultUsername = "*" + Settings.m_cachedMacAddress;
								RegistryUtils.storeStringSetting("TerminalServerDefaultUsername", Settings.m_terminalServerDefaultUsername);
							}
						}
					}

					if (Settings.m_terminalServerMode && string.Equals(Settings.m_terminalServerDefaultUsername, username)) {
						lock (Settings.m_usernameAndGroupsLock) {
							securityAgent.setUsername(Settings.m_terminalServerDefaultUsername);
							securityAgent.setGroups(Settings.m_terminalServerDefaultGroup);
						}
					}

					if (Settings.m_captivePortalDetection) {
						lock (Settings.captivePortalLock) {
							if (Settings.captivePortalMode) {
								Logger.log(1, "Exiting captive portal mode.");
								Settings.captivePortalMode = false;
								securityAgent.setBypassFilteringActive(0);
								ProxyUtils.enableSystemProxy(securityAgent);
							}
						}
					}
				}
			} catch (Exception e) {
				Logger.log(1, "Exception during cloud registration: " + e.ToString());
			}
		}

		private void OnMobileCheckRetryEvent(Object source, System.Timers.ElapsedEventArgs e) {
			Logger.log(2, "Mobile check retry event.");
			NetUtils.checkIfMobile(securityAgent, mobileCheckRetryTimer);
		}

		protected override void OnSessionChange(SessionChangeDescription changeDescription) {
			Logger.log(2, "User session change detected.");
			Settings.updateLoggedOnUsernameAndGroups(securityAgent, true);

			bool reregister = false;
			if (changeDescription.Reason == SessionChangeReason.SessionLogon) {
				reregister = true;
			} else if (changeDescription.Reason == SessionChangeReason.SessionUnlock) {
				reregister = true;
			} else if (changeDescription.Reason == SessionChangeReason.RemoteConnect) {
				reregister = true;
			}

			if (reregister) {
				if (Settings.isProxyBasedRuntimeMode()) {
					if (Settings.m_terminalServerMode) {
						bool reregisterLocal = true;
						String username = OSUtils.getUsernameBySessionId(changeDescription.SessionId, true);
						if (!string.IsNullOrWhiteSpace(username)) {
							if (Settings.isIgnoredTerminalServerUsername(username)) {
								reregisterLocal = false;
							} else {
								Logger.log(2, "Terminal server user logon detected. Session ID: " + changeDescription.SessionId + ", Username: " + username);

								try {
									String accountName = OSUtils.getUserAccountName(username);
									String userGroups = OSUtils.getGroupsForUsername(username, accountName, true);
									String computerName = OSUtils.getComputerName();

									doCloudRegistration(accountName, userGroups, computerName);

									reregisterLocal = false;
								} catch { }
							}
						}

						if (reregisterLocal) {
							doCloudRegistration();
						}
					} else {
						doCloudRegistration();
					}
				} else {
					lock (mobileCheckRetryTimer) {
						if (!mobileCheckRetryTimer.Enabled) {
							Logger.log(2, "Triggered mobile check retry.");
							mobileCheckRetryTimer.Enabled = true;
						}
					}
				}
			}

			base.OnSessionChange(changeDescription);
		}


        //Summary:
        //     When implemented in a derived class, executes when a Stop command is sent
        //     to the service by the Service Control Manager (SCM). Specifies actions to
        //     take when a service stops running.
        protected override void OnStop() {
			Logger.log(1, "Cloud Connector stopping...");

			lock (Settings.m_serviceStoppingLock) {
				m_serviceStopping = true;

				if (Settings.isProxyBasedRuntimeMode()) {
					ProxyUtils.disableSystemProxy(securityAgent);
				}
				if (registrationIntervalThread != null) {
					registrationIntervalThread.Interrupt();
				}
				if (systemProxyAndCaptivePortalThread != null) {
					systemProxyAndCaptivePortalThread.Interrupt();
				}
				if (heartbeatThread != null) {
					heartbeatThread.Interrupt();
				}
				if (userNameThread != null) {
					userNameThread.Interrupt();
				}
				if (mitmRootCaInstallationThread != null) {
					mitmRootCaInstallationThread.Interrupt();
				}
				if (serviceThread != null) {
					serviceThread.Interrupt();
				}
			}

			lock (Settings.eventInitLock) {
				if (Settings.eventsInitialized) {
                    //Removing events on stop...

                    //Network events
					System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged 
						-= NetworkAvailabilityChanged;
					System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged
						-= NetworkAddressChanged;
					Settings.eventsInitialized = false;
				}
			}

			if (securityAgent != null) {
				if (Settings.m_runtimeMode != Constants.RUNTIME_MODE_VPN) {
					securityAgent.stop();
				} else {
					int vpnActiveCode = securityAgent.isVpnEntryActive(Constants.RAS_VPN_ENTRY_NAME);
					if (vpnActiveCode != 0) {
						Logger.log(1, "Disconnecting VPN on stop.");
						securityAgent.dialVpnEntry(Constants.RAS_VPN_ENTRY_NAME, 0);
					}
				}

				securityAgent.Dispose();
				securityAgent = null;
			}
		}

		public void MonitorSystemProxyAndCaptivePortal() {
			try {
				bool nagged = false;
				Logger.log(2, "Monitoring system settings...");
				while (true) {
					Thread.Sleep(Settings.m_proxyMonitorInterval);

					lock (Settings.m_serviceStoppingLock) {
						if (m_serviceStopping) {
							continue;
						}

						if (Settings.m_captivePortalDetection) {
							lock (Settings.captivePortalLock) {
								if (NetUtils.isIpv4InternetAccessAvailable(securityAgent)) {
									if (Settings.captivePortalMode) {
										Logger.log(1, "Exiting captive portal mode.");
										Settings.captivePortalMode = false;
										securityAgent.setBypassFilteringActive(0);
										ProxyUtils.enableSystemProxy(securityAgent);
									}
								} else if (!Settings.captivePortalMode) {
									Logger.log(1, "Entering captive portal mode.");
									Settings.captivePortalMode = true;
									securityAgent.setBypassFilteringActive(1);

									if (Settings.isProxyBasedRuntimeMode()) {
										ProxyUtils.disableSystemProxy(securityAgent);
									}
								}
							}
						}

						lock (Settings.captivePortalLock) {
							if (!Settings.captivePortalMode) {
								if (Settings.isProxyBasedRuntimeMode()) {
									if (!ProxyUtils.isSystemProxyProperlyConfigured()) {
										if (!nagged) {
											Logger.log(1, "Reconfiguring proxy settings.");
											nagged = true;
										}
										ProxyUtils.enableSystemProxy(securityAgent);
									} else {
										nagged = false;
									}
								}
							}
						}
					}
				}
			} catch (Exception e) {
				Logger.log(2, "Captive portal thread shutting down. Exception: " + e.ToString());
			}
		}
	}
}
