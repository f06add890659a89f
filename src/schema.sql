CREATE TABLE pcv_AssetInventory (SupplierID int, Purchased_from varchar(100), Purchase_Date datetime, Cost decimal(18,2),
  SerialNo varchar(200), Depreciable_Asset varchar(10), Depreciable_Cost decimal(18,2), Salvage_Value decimal(18,2),
  Asset_Life_months int, Depreciation_Method varchar(50), Date_Acquired datetime, AssetTypeID int, CategoryID int,
  DepartmentID varchar(50), SiteID varchar(50), LocationID varchar(50), Warranty_Length_Months int, Warranty_Expiration_Date datetime,
  Assigned_to_person varchar(100), Assigned_to_person_Email varchar(100), Assigned_to_site varchar(100), Assigned_to_location varchar(100),
  Check_out_Date datetime, Due_Date datetime, AssetStatus varchar(50), IsActive bit, VSAAssettype varchar(100), VSAPurchaseFrom varchar(100),
  VSAGroupName varchar(100), UpdateDt datetime, OSCode varchar(100), OSversion varchar(200), VSALastCheckInTime datetime, VSADepartment varchar(100));
CREATE TABLE ams_pcvassets (SysSerialNumber varchar(200), [User Name] varchar(100), [Email ID] varchar(100), Location varchar(100));
CREATE TABLE VMachCustFields (agentGuid varchar(50), value02 varchar(100), value03 varchar(100), value04 varchar(100), value06 varchar(100),
  value08 varchar(100), value09 varchar(100), value17 varchar(100), value53 varchar(100), value54 varchar(100));
CREATE TABLE vMachine (agentGuid varchar(50), SysSerialNumber varchar(200), ChassisType varchar(100));
CREATE TABLE vAgents_AgentStatus (agentGuid varchar(50), SysSerialNumber varchar(200), ChassisType varchar(100), osType varchar(100),
  osInfo varchar(200), lastCheckinTime datetime);
