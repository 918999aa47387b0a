using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net;

namespace Impexpdata.Core
{
    public class DataExchangeService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly DataAccess _dataAccess = new DataAccess();

        public int CreateCustomer(CustomerInfo customerInfo)
        {
            var cmd = new SqlCommand("Customers_Save") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("Id", customerInfo.Id);
            cmd.Parameters.AddWithValue("Name", customerInfo.Name);
            cmd.Parameters.AddWithValue("Notes", customerInfo.Notes);
            if (customerInfo.CodeId.HasValue)
            {
                cmd.Parameters.AddWithValue("CodeId", customerInfo.CodeId.Value);
            }
            cmd.Parameters.AddWithValue("DateImported", DateTime.Now);

            var newItemID = cmd.Parameters.Add("@NewItemID", SqlDbType.Int);
            newItemID.Direction = ParameterDirection.Output;

            _dataAccess.ExecuteSql(cmd);

            return Convert.ToInt32(newItemID.Value);
        }

        public void UpdateCustomerExportDate(CustomerInfo customerInfo)
        {
            var cmd = new SqlCommand("Customers_UpdateExportDate") { CommandType = CommandType.StoredProcedure };

            cmd.Parameters.AddWithValue("CustomerId", customerInfo.Id);
            cmd.Parameters.AddWithValue("DateExported", customerInfo.DateExported.Value);

            _dataAccess.ExecuteSql(cmd);
        }

        public List<CustomerInfo> GetCustomersFromDatabase()
        {
            var result = new List<CustomerInfo>();

            var cmd = new SqlCommand("Customers_GetList") { CommandType = CommandType.StoredProcedure };
            foreach (DataRow row in _dataAccess.FillDataTable(cmd).Rows)
            {
                var customerInfo = new CustomerInfo();
                if (row["Id"] != DBNull.Value)
                {
                    customerInfo.Id = Convert.ToInt32(row["Id"]);
                }
                customerInfo.Name = row["Name"].ToString();
                customerInfo.Notes = row["Notes"].ToString();
                if (row["Code"] != DBNull.Value)
                {
                    customerInfo.CodeId = Convert.ToInt32(row["Code"]);
                    customerInfo.CodeName = row["CodeName"].ToString();
                }
                else
                {
                    customerInfo.CodeId = null;
                }

                if (row["DateImported"] != DBNull.Value)
                {
                    customerInfo.DateImported = Convert.ToDateTime(row["DateImported"]);
                }

                if (row["DateExported"] != DBNull.Value)
                {
                    customerInfo.DateExported = Convert.ToDateTime(row["DateExported"]);
                }

                result.Add(customerInfo);
            }

            return result;
        }

        public bool IsEmptyCSVLine(string line)
        {
            var lineInfo = line.Split(Convert.ToChar(Core.Properties.CSVDelimiter));

            return lineInfo.Length == 0 ? true : lineInfo.All(t => string.IsNullOrEmpty(t));
        }

        public bool IsCommentLine(string line)
        {
            return line.StartsWith(Core.Properties.CSVComment);
        }

        private string EscapeCSVField(string field)
        {
            return field.IndexOfAny((Core.Properties.CSVDelimiter + "\"\r\n").ToCharArray()) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        public bool IsCustomerExists(int customerId)
        {
            var cmd = new SqlCommand("Customers_LoadById") { CommandType = CommandType.StoredProcedure };
            cmd.Parameters.AddWithValue("Id", customerId);

            using (var conn = _dataAccess.GetConn())
            {
                cmd.Connection = conn;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        if (reader["Id"] != DBNull.Value)
                            return true;
                    }
                }
            }

            return false;
        }

        public bool IsImportCustomerValid(string customerImportData)
        {
            var customerFields = customerImportData.Split(Convert.ToChar(Core.Properties.CSVDelimiter));
            var validationResult = new List<string>();

            if (customerFields.Length > 0 && !int.TryParse(customerFields[0], out _))
            {
                validationResult.Add("Customer ID is invalid.");
            }

            if (customerFields.Length > 1)
            {
                if (string.IsNullOrEmpty(customerFields[1]))
                {
                    validationResult.Add("Customer name is missing.");
                }
            }
            else
            {
                validationResult.Add("Customer name is missing.");
            }

            if (validationResult.Count == 0)
                return true;

            Log.Error("--------------------------------------");
            Log.ErrorFormat("Invalid data in customer: {0}", customerImportData);
            foreach (var item in validationResult)
            {
                Log.Error(item);
            }
            Log.Error("--------------------------------------");

            return false;
        }

        public List<CustomerInfo> ReadImportDataFile(string filePath)
        {
            var customersCollection = new List<CustomerInfo>();

            try
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("Import data file not found.");
                }
            }
            catch (FileNotFoundException ex)
            {
                Log.Error(ex.Message);
                return null;
            }

            using (var sr = new StreamReader(filePath))
            {
                while (!sr.EndOfStream)
                {
                    try
                    {
                        var line = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line) && !IsEmptyCSVLine(line) && !IsCommentLine(line) && IsImportCustomerValid(line))
                        {
                            var customerFields = line.Split(Convert.ToChar(Core.Properties.CSVDelimiter));

                            var customerData = new CustomerInfo();

                            customerData.Id = Convert.ToInt32(customerFields[0]);
                            customerData.Name = customerFields[1];

                            if (customerFields.Length >= 3)
                            {
                                customerData.Notes = customerFields[2];
                            }

                            var isValidConvertedCode = false;
                            var convertedCode = 0;
                            if (customerFields.Length >= 4)
                            {
                                isValidConvertedCode = int.TryParse(customerFields[3], out convertedCode);
                            }

                            if (isValidConvertedCode)
                            {
                                customerData.CodeId = convertedCode;
                            }

                            customersCollection.Add(customerData);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }
            }

            return customersCollection;
        }

        public int ImportData(string filePath)
        {
            var customers = ReadImportDataFile(filePath);

            if (customers != null && customers.Count > 0)
            {
                var createdItemsCount = 0;
                foreach (var customer in customers)
                {
                    if (!IsCustomerExists(customer.Id))
                    {
                        var customerId = CreateCustomer(customer);
                        if(customerId > 0)
                        {
                            createdItemsCount++;
                            Log.InfoFormat("New customer with database ID {0} has been imported.", customerId);
                        }
                    }
                    else
                    {
                        Log.InfoFormat("Customer with ID {0} in the database is already exists.", customer.Id);
                    }
                }

                if(createdItemsCount > 0)
                {
                    Log.InfoFormat("{0} customers has been imported.", createdItemsCount);
                }
                else
                {
                    Log.Info("0 customers was imported.");
                }
                return createdItemsCount;
            }
            else if (customers == null)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        public int ExportData(string filePath)
        {
            var sb = new StringBuilder();

            var customers = GetCustomersFromDatabase();
            foreach (var customer in customers)
            {
                string customerCode = string.Empty;
                if(string.IsNullOrEmpty(customer.CodeName))
                {
                    if (customer.CodeId.HasValue)
                    {
                        customerCode = "!!! INVALID CODE !!!";
                    }
                }
                else
                {
                    customerCode = customer.CodeName;
                }

                //Add export date before export
                customer.DateExported = DateTime.Now;

                sb.AppendLine(string.Format("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
                    Core.Properties.CSVDelimiter,
                    customer.Id,
                    EscapeCSVField(customer.Name),
                    EscapeCSVField(customer.Notes),
                    EscapeCSVField(customerCode),
                    customer.DateImported,
                    customer.DateExported));
            }
            
            var exportedCount = 0;
            if (sb.Length > 0)
            {
                try
                {
                    var directoryPath = Path.GetDirectoryName(filePath);
                    if (Path.IsPathRooted(filePath) && !Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    File.WriteAllText(filePath, sb.ToString());

                    //Update export date in database
                    foreach (var customer in customers)
                    {
                        UpdateCustomerExportDate(customer);
                        exportedCount++;
                    }

                    Log.InfoFormat("{0} customers has been exported.", customers.Count);
                    return customers.Count;
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }
            }

            return exportedCount;
        }
    }
}
