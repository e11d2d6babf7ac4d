/*
 * Runs one probe from the command line. It reads a TaskInfo from the JSON file in args[0], sets
 * the probe id, runs SpeederCurl once and prints the data_b result as indented JSON.
 */
using Speeder.Core;
using Speeder.Core.Business.Global;
using Speeder.Entitys;
using System;
using System.IO;
using System.Text.Json;

//用法：dotnet run --project examples/Probe -- task.json [did]
TaskInfo task = JsonSerializer.Deserialize<TaskInfo>(File.ReadAllText(args[0]));
// Did is static and shared, so it has to be set before Exec reads it; without a second argument
// the id is "example".
GlobalVars.m_sys_config.Did = args.Length > 1 ? args[1] : "example";

data_b result = new SpeederCurl(task).Exec(new SubmitRequest());
Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
