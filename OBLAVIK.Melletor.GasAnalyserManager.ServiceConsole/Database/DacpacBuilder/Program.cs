using Microsoft.SqlServer.Dac;
using Microsoft.SqlServer.Dac.Model;
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;

// Builds the .dacpac that 016's deploy run loads (App.DacPacPath): args are the schema script, the
// post-deployment script and the package to write.
TSqlModel model = new TSqlModel(SqlServerVersion.Sql120, new TSqlModelOptions());
foreach (string batch in Regex.Split(File.ReadAllText(args[0]), @"^\s*GO\s*$", RegexOptions.Multiline).Where(b => !string.IsNullOrWhiteSpace(b)))
{
    model.AddObjects(batch);
}

var errors = model.Validate().Where(m => m.MessageType == DacMessageType.Error).ToList();
if (errors.Any())
{
    errors.ForEach(e => Console.Error.WriteLine(e));
    return 1;
}

DacPackageExtensions.BuildPackage(args[2], model, new PackageMetadata { Name = "GasAnalyserManagerDatabase", Version = "1.0" });

// BuildPackage takes no scripts: the post-deployment script is the package part DacFx runs after a deploy.
using (Package package = Package.Open(args[2], FileMode.Open))
{
    PackagePart part = package.CreatePart(new Uri("/postdeploy.sql", UriKind.Relative), "text/plain");
    using (Stream stream = part.GetStream())
    using (Stream script = File.OpenRead(args[1]))
    {
        script.CopyTo(stream);
    }
}

return 0;
