/*
 * Declares global using directives, so every file in the project can use ADO.NET, SqlClient, JSON,
 * regex and Blazor component types without its own using lines.
 */
global using System.Data;
global using System.Diagnostics;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Windows.Input;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Authorization;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.Data.SqlClient;

namespace Calsalor.Blazor.Data;

public class _Imports { protected void Execute() { } }
