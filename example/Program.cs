/*
 * A command-line front end: args[0] names the database and args[1] the command. The configuration
 * commands run through Host, or straight through ESEntityConfigService. Usage errors and unknown
 * commands return 2, any exception prints its message and returns 1, and success returns 0.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.FullTextSearch.App;
using Kingdee.BOS.Orm.DataEntity;
using FullTextSearch.Example;

// Fewer than two arguments means there is no database or no command.
if (args.Length < 2)
{
    Console.WriteLine("usage: DB init | save ID OBJECT SYNSTATUS FIELD,FIELD... [NAME] | delete ID | enable ID[,ID...] | reset ID [dellog] | list | sync | report [NODE] [STATUS] [FROM] [TO]");
    return 2;
}
// Only optional arguments go through Arg. A missing required argument such as args[2] throws
// IndexOutOfRangeException, which the catch turns into exit code 1.
string Arg(int i, string defaultValue = null) => args.Length > i ? args[i] : defaultValue;
try
{
    Context ctx = Host.Open(args[0]);
    ESEntityConfigService service = new ESEntityConfigService();
    switch (args[1])
    {
        case "init":
            Host.Init(ctx);
            Console.WriteLine("initialized " + args[0]);
            break;
        case "save":
            // Field keys are given comma-separated, for example "FNumber,FName" gives two entries;
            // the name is optional.
            DynamicObject cfg = Host.Save(ctx, args[2], args[3], args[4], args[5].Split(','), Arg(6));
            Console.WriteLine("saved {0}: object {1}, log table {2}, enabled {3}, sync status {4}", cfg["Id"], cfg["ObjectTypeId_Id"], cfg["LogTableName"], cfg["IsEnable"], cfg["SynStatus"]);
            break;
        case "delete":
            Host.Delete(ctx, args[2]);
            Console.WriteLine("deleted " + args[2]);
            break;
        case "enable":
            // The ids are comma-separated, and the number printed is what SetEnableBatch returns.
            Console.WriteLine("enabled: " + service.SetEnableBatch(ctx, args[2].Split(',').ToList()));
            break;
        case "reset":
            // Log data is deleted only when the fourth argument is exactly "dellog".
            service.ResetSynStatus(ctx, args[2], Arg(3) == "dellog");
            Console.WriteLine("reset " + args[2]);
            break;
        case "list":
            foreach (DynamicObject row in service.GetEntityCfgListWithModelType(ctx))
            {
                Console.WriteLine("{0} {1} '{2}' model type {3}, name '{4}'", row["FID"], row["FOBJECTTYPEID"], row["FNAME"], row["FMODELTYPEID"], row["CFGRENAME"]);
            }
            break;
        case "sync":
            Host.Sync(ctx).ForEach(Console.WriteLine);
            break;
        case "report":
            // The status defaults to "All"; a missing node, start date or end date is passed as
            // null.
            var report = Host.Report(ctx, Arg(2), Arg(3, "All"), Arg(4), Arg(5));
            report.Nodes.ForEach(node => Console.WriteLine("node {0}: {1}", node.id, node.text));
            Console.WriteLine(string.Join(", ", report.Titles.Select(title => title.Key + "=" + title.Value)));
            foreach (DynamicObject row in report.Rows)
            {
                Console.WriteLine("{0} {1} {2} status {3} sync status {4} synced {5} created {6}", row["fidentityid"], row["FLOGID"], row["FID"], row["FSTATUS"], row["FSYNSTATUS"], row["FSYNTIME"], row["FCREATETIME"]);
            }
            break;
        default:
            Console.WriteLine("unknown command " + args[1]);
            return 2;
    }
    return 0;
}
catch (Exception e)
{
    Console.WriteLine(e.Message);
    return 1;
}
