using NetFwTypeLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace norveRio {
	public class wFirewall {
		/// <summary>
		/// string applicationName - path to the file that will be added in the firewall
		/// string name - unique rule name
		/// </summary>
		public class Rule {
			public string applicationName;
			public NET_FW_ACTION_ action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
			public string description;
			public NET_FW_RULE_DIRECTION_ direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
			public bool edgeTraversal;
			public int edgeTraversalOptions;
			public bool enabled = true;
			public string grouping;
			public string icmpTypesAndCodes;
			public string localAddresses;
			public string localPorts;
			public string name;
			public NET_FW_PROFILE_TYPE2_ profiles = NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
			public NET_FW_IP_PROTOCOL_ protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_ANY;
			public string remoteAddresses;
			public string remotePorts;
			public string serviceName;

			/// <summary>
			/// A null description yields "name ()".
			/// </summary>
			public override string ToString() {
				return name + " (" + description + ")";
			}
		}

		/// <summary>
		/// Adds Rule to the firewall
		/// </summary>
		public static bool add(Rule rule) {
			// A rule without a name could never be found again by exists or remove, so it is
			// refused up front.
			if (string.IsNullOrEmpty(rule.name)) {
				return false;
			}

			try {
				// Firewall rules throw an exception if you attempt the create another rule with the same name. So delete.
				remove(rule.name);

				// A fresh rule object is created through its ProgID on every call; nothing is
				// shared between calls, so each add is independent of earlier ones.
				INetFwRule2 ruleType = (INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));

				ruleType.Action = rule.action;
				if (rule.applicationName != null) {
					ruleType.ApplicationName = rule.applicationName;
				}

				if (rule.description != null) {
					ruleType.Description = rule.description;
				}

				ruleType.Direction = rule.direction;
				ruleType.EdgeTraversal = rule.edgeTraversal;
				ruleType.EdgeTraversalOptions = rule.edgeTraversalOptions;
				ruleType.Enabled = rule.enabled;

				if (rule.grouping != null) {
					ruleType.Grouping = rule.grouping;
				}

				if (rule.icmpTypesAndCodes != null) {
					ruleType.IcmpTypesAndCodes = rule.icmpTypesAndCodes;
				}

				ruleType.Name = rule.name;

				// The profile and protocol enums are stored as plain ints on the COM rule, so the
				// numeric value of the enum is what gets written.
				ruleType.Profiles = (int)rule.profiles;
				ruleType.Protocol = (int)rule.protocol;

				if (rule.localAddresses != null) {
					ruleType.LocalAddresses = rule.localAddresses;
				}

				if (rule.localPorts != null) {
					ruleType.LocalPorts = rule.localPorts;
				}

				if (rule.remoteAddresses != null) {
					ruleType.RemoteAddresses = rule.remoteAddresses;
				}

				if (rule.remotePorts != null) {
					ruleType.RemotePorts = rule.remotePorts;
				}

				if (rule.serviceName != null) {
					ruleType.serviceName = rule.serviceName;
				}

				((INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")))?.Rules.Add(ruleType);

				return true;
			} catch {
				// Any COM failure, including missing rights to change the firewall, is reported
				// only as false; the earlier remove may already have deleted the old rule.
				return false;
			}
		}

		/// <summary>
		/// Adds an application execution rule to the firewall
		/// string fileName - fileName is used to set ruleType.ApplicationName parameter and in order not to create a conflict when using it for the first time, it is recommended to specify it
		/// string ruleName - if ruleName isn't specified, parent assembly name is used as parameter.
		/// https://docs.microsoft.com/en-us/dotnet/api/system.reflection.assembly
		/// </summary>
		public static bool addApplication(string ruleName = null, string fileName = null) {
			try {
				// MainModule can throw or be null for some hosts; a failure leaves fileName null
				// so the fallbacks below take over.
				fileName ??= Process.GetCurrentProcess().MainModule?.FileName;
			} catch { // The code can be in the library and it will be impossible to indicate the executable file at once, so you need to specify it for our application when calling the function if the file name was not identified bypassing exceptions will not solve this
			}

			// Fallback order for the path: current process file, then the calling assembly
			// location, then base directory plus friendly name.
			return add(new Rule {
				applicationName = fileName ?? Assembly.GetCallingAssembly()?.Location ?? AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName,
				name = ruleName ?? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name
			});
		}

		/// <summary>
		/// int[] localPorts - local ports, joined with commas
		/// </summary>
		public static bool addLocalPorts(string ruleName, NET_FW_IP_PROTOCOL_ protocol, params int[] localPorts) {
			return add(new Rule {
				name = ruleName ?? (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name,
				localPorts = wCommon.arrayConcatenate(localPorts, ","),
				protocol = protocol
			});
		}

		public static bool exists(string ruleName) {
			if (string.IsNullOrEmpty(ruleName)) {
				return false;
			}

			try {
				// Items are read through the dynamic binder because the collection yields untyped
				// COM objects; a rule that throws on Name is skipped rather than ending the
				// search.
				foreach (dynamic item in ((INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))).Rules) {
					try {
						// The comparison ignores case, so "MyRule" and "myrule" count as the same
						// rule.
						if ((item.Name as string)?.Equals(ruleName, StringComparison.InvariantCultureIgnoreCase) ?? false) {
							return true;
						}
					} catch {
					}
				}
			} catch {
			}

			return false;
		}

		public static List<Rule> getRules() {
			List<Rule> list = [];

			try {
				foreach (dynamic item in ((INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"))).Rules) {
					// A rule whose properties cannot be read or cast is left out of the list
					// instead of failing the whole listing.
					try {
						list.Add(new() {
							action = (NET_FW_ACTION_)item.Action,
							applicationName = item.ApplicationName,
							description = item.Description,
							direction = (NET_FW_RULE_DIRECTION_)item.Direction,
							edgeTraversal = item.EdgeTraversal,
							edgeTraversalOptions = item.EdgeTraversalOptions,
							enabled = item.Enabled,
							grouping = item.Grouping,
							icmpTypesAndCodes = item.IcmpTypesAndCodes,
							localAddresses = item.LocalAddresses,
							localPorts = item.LocalPorts,
							name = item.Name,
							profiles = (NET_FW_PROFILE_TYPE2_)item.Profiles,
							protocol = (NET_FW_IP_PROTOCOL_)item.Protocol,
							remoteAddresses = item.RemoteAddresses,
							remotePorts = item.RemotePorts,
							serviceName = item.serviceName
						});
					} catch {
					}
				}
			} catch {
			}

			// Returns an empty list when the policy cannot be opened; callers cannot tell that
			// apart from a firewall with no rules.
			return list;
		}

		public static void remove(string ruleName) {
			if (string.IsNullOrEmpty(ruleName)) {
				return;
			}

			try {
				INetFwPolicy2 ifirewallRules = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

				foreach (dynamic item in ifirewallRules.Rules) {
					try {
						if ((item.Name as string)?.Equals(ruleName, StringComparison.InvariantCultureIgnoreCase) ?? false) {
							// Removal is by name, and names match case-insensitively here, so
							// every rule whose name differs only in case triggers the call, and a
							// failure is swallowed per item so the scan continues over the
							// remaining rules.
							ifirewallRules.Rules.Remove(ruleName);
						}
					} catch {
					}
				}
			} catch {
			}
		}
	}
}
