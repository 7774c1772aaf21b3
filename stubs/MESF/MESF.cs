// Stand-in for the MESF framework, which can't be had here: only the members ShiftReportEmailHelper
// uses. ExecutionProcedureService runs the stored procedure that a request names as a PostgreSQL
// function, through Npgsql.
using MESF.Core.API.Models;
using Npgsql;

namespace MESF.Core.API.Models
{
    public class Parameter
    {
        public string Name { get; set; } = "";
        public object? Value { get; set; }
    }

    public class ExecuteRequest
    {
        public string Method { get; set; } = "";
        public List<Parameter> Parameters { get; set; } = new();
    }

    public class ExecuteTable
    {
        // Each row maps a column name to the reader's value, DBNull.Value for NULL.
        public List<Dictionary<string, object>> Rows { get; } = new();
    }

    public class ExecuteResponse
    {
        public List<ExecuteTable> Tables { get; } = new();
    }
}

namespace MESF.Core.API.Services
{
    public class ExecutionProcedureService
    {
        private readonly string connectionString;

        public ExecutionProcedureService(string connectionString) => this.connectionString = connectionString;

        public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request)
        {
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            var arguments = request.Parameters.Select((p, i) => $"{p.Name} => @p{i}");
            command.CommandText = $"SELECT * FROM {request.Method}({string.Join(", ", arguments)})";
            for (var i = 0; i < request.Parameters.Count; i++)
                command.Parameters.AddWithValue($"p{i}", request.Parameters[i].Value ?? DBNull.Value);

            var table = new ExecuteTable();
            using var reader = command.ExecuteReader();
            while (reader.Read())
                table.Rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            var response = new ExecuteResponse();
            response.Tables.Add(table);
            return response;
        }
    }
}

namespace MESF.Mill.Models
{
    public class ShiftInfo
    {
        public int PreviousShiftId { get; set; }
        public DateTime CurrentStart { get; set; }
        public DateTime CurrentEnd { get; set; }
        public string CurrentShift { get; set; } = "";
        public string CurrentCrew { get; set; } = "";
    }

    public class EmailContact
    {
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
    }
}
