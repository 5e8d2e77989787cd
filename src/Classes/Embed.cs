/*
 * Static read-only release values; LauncherVersion is the text printed for --version.
 */
using System.Security.Cryptography;

namespace WELLELIN.Classes;

static class Embed
{
	public static readonly string ReleaseStage = "prod";
	public static readonly string LauncherVersion = "2.67";
	public static readonly string LauncherHashcommit = "c479520966ce77ab493e4368211321e49068aefe";
	public static readonly string AWSBucket = "dual-shipping-prod-releases-us-east-1";
	public static readonly string AWSRegion = "us-east-1";
	public static readonly string AWSAccessKey = "YOUR_AWS_ACCESS_KEY";
	public static readonly string AWSAccessSecret = "YOUR_AWS_ACCESS_SECRET";
}
