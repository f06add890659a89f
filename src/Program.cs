using System;
using System.Data.SqlClient;
using System.Configuration;
namespace ReportScheduler
{
    /// <summary>
    /// Runs a fixed series of SQL statements against the database named by the "con" connection
    /// string. Each method opens its own connection, runs one command, and discards any exception
    /// it hits, so one failing step does not stop the next.
    /// </summary>
    class Program
    {
        static void Main()
        {
            try
            {
                // Order matters. UpdateUser writes assignments from ams_pcvassets onto existing
                // inventory rows. UpdateUserNull then clears the person and email for machines
                // whose value06 is not 'I Accept', overriding what UpdateUser just wrote. NewAsset
                // inserts serials not yet in inventory, and UpdateInventory fills OS and check-in
                // columns on every matched row, including the new ones.
                UpdateUser();
                UpdateUserNull();
                // Rows inserted here take person and email from value08/value09. UpdateUser ran
                // before them, so it only reaches them on the next run.
                NewAsset();
                UpdateInventory();

            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Copies purchase date, warranty expiry, chassis type, purchase source and group from the
        /// machine custom fields onto inventory rows with the same serial. It sets a subset of the
        /// columns UpdateInventory sets and joins vmachine instead of vAgents_AgentStatus.
        /// </summary>
        private static void AssignUser()
        {
            try
            {



                // If no "con" entry exists, the indexer returns null and reading ConnectionString
                // throws. The empty catch below absorbs that, so nothing is updated.
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["con"].ConnectionString))
                {
                    // len() of NULL is NULL and len() ignores trailing spaces, so rows whose
                    // value02 or value17 is NULL, empty or all spaces are left unchanged. The
                    // inner join also leaves inventory rows with no matching machine untouched.
                    using (SqlCommand cmd = new SqlCommand(@"UPDATE 
     t1
SET 
     t1.Purchase_Date = t2.value02,
	 t1.Warranty_Expiration_Date = t2.value17,
	 t1.VSAAssettype=t2.ChassisType,
	 t1.VSAPurchaseFrom=t2.value03,
	 t1.VSAGroupName=t2.value53,
	 t1.UpdateDt=getdate()
FROM 
     pcv_AssetInventory t1 
     INNER JOIN (select vv.SysSerialNumber,value02,value17 ,ChassisType,value03,value53 
from VMachCustFields v join vmachine vv on v.agentGuid=vv.agentGuid  ) t2 
     ON t1.SerialNo = t2.SysSerialNumber where  len(value02)>0  and len(value17)>0", cn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        // The connection is opened only after the command is built, and it must be
                        // open before ExecuteNonQuery.
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                    }
                }


            }
            catch (Exception)
            {
            }
        }

        private static void UpdateInventory()
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["con"].ConnectionString))
                {
                    // This is the same join-by-serial update as AssignUser. It reads from
                    // vAgents_AgentStatus, which adds OS type, OS info, last check-in time and
                    // value54 (department). Serials with no agent row there are skipped.
                    using (SqlCommand cmd = new SqlCommand(@"UPDATE 
     t1
SET 
     t1.Purchase_Date = t2.value02,
	 t1.Warranty_Expiration_Date = t2.value17,
	 t1.VSAAssettype=t2.ChassisType,
	 t1.VSAPurchaseFrom=t2.value03,
	 t1.VSAGroupName=t2.value53,
	  t1.OSCode=t2.osType,
	   t1.OSversion=t2.osInfo,
	    t1.VSALastCheckInTime=t2.lastCheckinTime,
		t1.VSADepartment=t2.value54,
	 t1.UpdateDt=getdate()
FROM 
     pcv_AssetInventory t1 
     INNER JOIN (select vv.SysSerialNumber,value02,value17 ,ChassisType,value03,value53,value54, lastCheckinTime,osType,OsInfo
from VMachCustFields v join vAgents_AgentStatus vv on v.agentGuid=vv.agentGuid  ) t2 
     ON t1.SerialNo = t2.SysSerialNumber where  len(value02)>0  and len(value17)>0
", cn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                    }
                }


            }
            catch (Exception)
            {
            }
        }

        private static void NewAsset()
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["con"].ConnectionString))
                {
                    // Inserts one row per machine whose serial is absent from inventory, whose
                    // value06 is 'I Accept', and whose value02 and value17 are non-empty. Fixed
                    // constants fill the bookkeeping columns. value02 serves as both Purchase_Date
                    // and Date_Acquired, value17 as the warranty expiry, and value08/value09 as
                    // the assigned person and email.
                    using (SqlCommand cmd = new SqlCommand(@"INSERT      
INTO              pcv_AssetInventory(SupplierID, Purchased_from, Purchase_Date, Cost, SerialNo, Depreciable_Asset, Depreciable_Cost, Salvage_Value, 
                         Asset_Life_months, Depreciation_Method, Date_Acquired, AssetTypeID, CategoryID, DepartmentID, SiteID, LocationID, 
						 Warranty_Length_Months, Warranty_Expiration_Date, 
                         Assigned_to_person, Assigned_to_person_Email, Assigned_to_site, Assigned_to_location, Check_out_Date, Due_Date,
						  AssetStatus,IsActive,VSAAssettype,VSAPurchaseFrom,VSAGroupName)


select 1,1, value02,0,v.SysSerialNumber,'No',0,0,0,'NA',value02,1,1,'IT','NA','NA',0,value17,value08,value09,'NA','NA',
convert(varchar(10),null,120),null,'Assigned',1 ,ChassisType,value03,value53
from VMachCustFields c join vMachine v on c.agentGuid=v.agentGuid where v.SysSerialNumber 
not in (select SerialNo from pcv_AssetInventory) and value06='I Accept'  and len(value02)>0  and len(value17)>0", cn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                    }
                }


            }
            catch (Exception)
            {
            }
        }

        private static void UpdateUserNull()
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["con"].ConnectionString))
                {
                    // Clears the assigned person and email and sets status 'In-Stock' on inventory
                    // rows matched by serial where value06 is not 'I Accept'. A NULL value06
                    // compares as unknown under !=, so those machines are left alone.
                    using (SqlCommand cmd = new SqlCommand(@"UPDATE t1 SET  t1.Assigned_to_person_Email = NULL,
t1.Assigned_to_person = NULL,
t1.AssetStatus = 'In-Stock',UpdateDt=getdate() FROM   pcv_AssetInventory t1  
INNER JOIN (select vv.SysSerialNumber,value04,value08,value09  from VMachCustFields v 
join vmachine vv on v.agentGuid=vv.agentGuid  where value06 !='I Accept' ) t2 ON t1.SerialNo = t2.SysSerialNumber", cn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                    }
                }


            }
            catch (Exception)
            {
            }
        }


        private static void UpdateUser()
        {
            try
            {
                using (SqlConnection cn = new SqlConnection(ConfigurationManager.ConnectionStrings["con"].ConnectionString))
                {
                    // Walks ams_pcvassets one row at a time. @TotalRecords counts distinct
                    // serials, and each pass numbers the rows with ROW_NUMBER, then reads user
                    // name, serial, email and location from row @Count. When that serial exists in
                    // inventory, the three assignment columns are overwritten. If the count is 3,
                    // the passes use rows 1, 2 and 3. If the table is empty, the count is 0 and
                    // the loop never runs.
                    using (SqlCommand cmd = new SqlCommand(@"DECLARE @TotalRecords INT, 
               @Count INT

SET @TotalRecords = (SELECT COUNT( distinct SysSerialNumber) FROM ams_pcvassets)
SET @Count = 1

WHILE (@Count <= @TotalRecords)
BEGIN
    DECLARE @Id INT, 
               @SysSerialNumber varchar(200), 
               @UserName varchar(100),
			   @EmailID varchar(100),
			   @EmpID varchar(100),
			   @Location varchar(100)
     
    SET @UserName = (SELECT [User Name] FROM (SELECT ROW_NUMBER() OVER(ORDER BY (SELECT 0)) RowNo,* FROM ams_pcvassets) t WHERE RowNo = @Count)
    SET @SysSerialNumber = (SELECT SysSerialNumber FROM (SELECT ROW_NUMBER() OVER(ORDER BY (SELECT 0)) RowNo,* FROM ams_pcvassets) t WHERE RowNo = @Count)
	 SET @EmailID = (SELECT [Email ID] FROM (SELECT ROW_NUMBER() OVER(ORDER BY (SELECT 0)) RowNo,* FROM ams_pcvassets) t WHERE RowNo = @Count)
	  SET @Location = (SELECT Location FROM (SELECT ROW_NUMBER() OVER(ORDER BY (SELECT 0)) RowNo,* FROM ams_pcvassets) t WHERE RowNo = @Count)

    IF EXISTS(SELECT top 1 SerialNo FROM pcv_AssetInventory WHERE SerialNo = @SysSerialNumber)
        BEGIN
            UPDATE pcv_AssetInventory SET
            Assigned_to_person = @UserName
            ,Assigned_to_person_Email = @EmailID
			,Assigned_to_location=@Location
            WHERE SerialNo = @SysSerialNumber
        END
    --ELSE
    --    BEGIN
    --        INSERT INTO  VALUES(@SysSerialNumber,@UserName)
    --    END
    SET @Count = @Count + 1
END

", cn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                    }
                }


            }
            catch (Exception)
            {
            }
        }
    }
}
