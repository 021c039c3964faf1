/*
 * Runs one SNMP disk task by hand. A Hashtable holds the connection settings, a group of variables
 * with their OIDs, and a set of named scan details whose recipes combine those variables. A module
 * class loaded by name executes the table as a DTORequest. Keys are flat strings with numeric
 * indexes embedded in them.
 */
using System;
using System.Collections;

using log4net;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.factory;

namespace dradaria.agent.test.snmp
{
	/// <summary>
    /// Summary description for snmp.
	/// </summary>
	public class DiskSnmp
	{
         public static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(DiskSnmp)));

		 public void start()
		 {

			Hashtable ht =new Hashtable();

			ht.Add(Keys.TASK_ID, "123123");
			ht.Add(Keys.TARGET_URI ,"192.168.40.111");
			ht.Add(Keys.PORT ,"161");
			ht.Add(Keys.SNMP_TIMEOUT ,"10000");
			ht.Add(Keys.SNMP_RETRY ,"3");
			ht.Add(Keys.SNMP_VERSION,"2");
			ht.Add("Community" ,"public");

			//Group 1
			ht.Add("Group.0.TargetIndex.0",null);
			ht.Add("Group.0.TargetValue.0","Virtual Memory");
			// Each Var.N entry pairs a VarName with its OID; these are hrStorage columns of the
			// standard HOST-RESOURCES-MIB.
			ht.Add("Group.0.Var.0.VarName.0","hrStorageDescr");
			ht.Add("Group.0.Var.0.OID.0","1.3.6.1.2.1.25.2.3.1.3");
			ht.Add("Group.0.Var.1.VarName.0","hrStorageUsed");
			ht.Add("Group.0.Var.1.OID.0","1.3.6.1.2.1.25.2.3.1.6");
			ht.Add("Group.0.Var.2.VarName.0","hrStorageSize");
			ht.Add("Group.0.Var.2.OID.0","1.3.6.1.2.1.25.2.3.1.5");
			ht.Add("Group.0.Var.3.VarName.0","hrStorageAllocationUnit");
			ht.Add("Group.0.Var.3.OID.0","1.3.6.1.2.1.25.2.3.1.4");
			ht.Add("Scandetail.0.ScandetailName.0", "DISK_TOTAL" );
			// Recipes refer to variables by VarName with a $ prefix, so each name used in a recipe
			// must match one defined in Group 0 above.
			ht.Add("Scandetail.0.Recipe.0", "$hrStorageSize $hrStorageAllocationUnit * 1024 /" );
			ht.Add("Scandetail.0.Type.0", "UINT64" );

			ht.Add("Scandetail.1.ScandetailName.0", "DISK_FREE" );
			ht.Add("Scandetail.1.Recipe.0", "$hrStorageSize $hrStorageUsed - $hrStorageAllocationUnit * 1024 /" );
			ht.Add("Scandetail.1.Type.0", "UINT64" );

			ht.Add("Scandetail.2.ScandetailName.0", "DISK_USED" );
			ht.Add("Scandetail.2.Recipe.0", "$hrStorageUsed $hrStorageAllocationUnit * 1024 /" );
			ht.Add("Scandetail.2.Type.0", "UINT64" );

			ht.Add("Scandetail.3.ScandetailName.0", "DISK_USAGE" );
			ht.Add("Scandetail.3.Recipe.0", "$hrStorageUsed $hrStorageSize / 100 *" );
			ht.Add("Scandetail.3.Type.0", "PERCENT" );


			//create DTORequest
			DTORequest dr = new DTORequest(ht);

			//fire it off
			NBaseModule nBaseModule = InstanceFactory.GetInstanceOfClass("SNMPModule.dll", "dradaria.agent.module.snmp.GenericSnmp");
			// The response is not read, and no null check guards the loaded module.
			nBaseModule.Execute(dr);




		 }

	}
}
