/*
 * Holds delegate tables that are reached by array position: SQL text builders, after-execution
 * hooks, upload handlers and an empty id-handler table. It also holds four numeric settings that
 * Application_Start fills from app settings. The static constructor builds every table once,
 * before any static member of the class is first used. Each private handler is reachable only
 * through its slot, so reordering an initializer changes which method an index runs.
 */
using System;

namespace AmsServer;

internal static class HandlerTables
{
	public static byte ConfigByte1, ConfigByte2;
	public static int ConfigInt1, ConfigInt2;
	public static readonly System.Func<string>[] SqlTexts;
	public static readonly System.Action<TLibs.TConnection, uint>[] IdHandlers;
	public static readonly System.Action<TLibs.TConnection, TWebApi.RequestParam[], short, TWebApi.SqlTranType, uint>[] ExecAfters;
	/// <summary>
	/// Unlike the other tables, this one is not readonly, so the array reference can be replaced
	/// after startup.
	/// </summary>
	public static System.Func<TLibs.TConnection, string, System.Collections.Specialized.NameValueCollection, string>[] UploadFuncs;

	public static void G(TLibs.TConnection connection) { }

	/// <summary>
	/// The static constructor runs once, so each ??= finds these fields null and stores the new
	/// delegate.
	/// </summary>
	private static System.Func<string> emptySqlHandler, logonSqlHandler, accessCountSqlHandler, domainSqlHandler;
	private static System.Action<TLibs.TConnection, TWebApi.RequestParam[], short, TWebApi.SqlTranType, uint> insertUiHandler, checkRightViewHandler;
	private static System.Func<TLibs.TConnection, string, System.Collections.Specialized.NameValueCollection, string> getImageHandler, checkImageSourceHandler;

	static HandlerTables()
	{
		// Slot 0 returns an empty string, slot 1 the logon query, slot 2 the access-count update
		// and slot 3 the domain lookup.
		SqlTexts = new System.Func<string>[]
		{
			emptySqlHandler ??= EmptySql,
			logonSqlHandler ??= LogonSql,
			accessCountSqlHandler ??= AccessCountSql,
			domainSqlHandler ??= DomainSql
		};

		// The array is empty, so any index into it throws an IndexOutOfRangeException.
		IdHandlers = new System.Action<TLibs.TConnection, uint>[] { };
		// Slot 0 is InsertUi and slot 1 is CheckRightView.
		ExecAfters = new System.Action<TLibs.TConnection, TWebApi.RequestParam[], short, TWebApi.SqlTranType, uint>[]
		{
			insertUiHandler ??= InsertUi,
			checkRightViewHandler ??= CheckRightView
		};

		// Slot 0 is GetImage and slot 1 is CheckImageSource.
		UploadFuncs = new System.Func<TLibs.TConnection, string, System.Collections.Specialized.NameValueCollection, string>[]
		{
			getImageHandler ??= GetImage,
			checkImageSourceHandler ??= CheckImageSource,
		};
	}

	private static string EmptySql() => string.Empty;
	private static string LogonSql() => "SELECT iReturn, sReturn FROM mssuser WHERE mssUser=@SQL_SYSUSER" +
		" AND mssPasswd=@SQL_SYSPASSWD" +
		" AND mssActive=@SQL_SYSACTIVE";
	private static string AccessCountSql() => "UPDATE webpath SET accessCount=accessCount+1 WHERE wApName='AM'";

	private static string DomainSql() => "SELECT g.imgPath,p.isDataProvider,wpCat,wpUnitThumbImg," +
		"wpImgId,wpName,wpCode,wpId,wpUnit,wpUnitImg FROM webpath g, webpath p WHERE g.wpCat='Domain' " +
		"AND g.active='Y' AND g.wApName='AM' AND p.wpid=@wpId " +
		"AND isDataProvider='Y' AND p.active='Y'";

	private static void InsertUi(TLibs.TConnection connection, TWebApi.RequestParam[] parameters, short count, TWebApi.SqlTranType tranType,
		uint id)
	{
		// Uses the second-to-last counted parameter, so a count of 5 reads parameters[3]. The
		// count must lie between 2 and parameters.Length + 1.
		int index=(count-2);
		string name=parameters[index].Name;
		TLibs.TConnection conn=connection;
		string sql="insert into webui set ui=@ui, uv=@uv";
			// ui gets the parameter's value, converted by the ParamValue entry for its Type, and
			// uv gets the parameter's name.
			MySql.Data.MySqlClient.MySqlParameter[] sqlParams={
				TLibs.DbUtil.CreateParam("ui", MySql.Data.MySqlClient.MySqlDbType.VarChar, TWebApi.TWebUtil.ParamValue
				[parameters[index].Type](parameters[index].Value)),
				TLibs.DbUtil.CreateParam("uv", MySql.Data.MySqlClient.MySqlDbType.VarChar, name)
			};
		TWebApi.App.ExecNQ(conn, sql, sqlParams);
	}


	private static void CheckRightView(TLibs.TConnection connection,TWebApi.RequestParam[] parameters,short count,TWebApi.SqlTranType tranType,
		uint id)
	{
		// With 15 parameters this reads parameters[4]; fewer than 11 makes the index negative and
		// throws.
		int index=(parameters.Length-11);
		string value=parameters[index].Value;
		string[] fields
			=value.Split(new char[] { '|' });
		// Field 12 needs at least 13 pipe-separated fields, or an IndexOutOfRangeException is
		// thrown. The conversion results are dropped, so their only effect is a FormatException or
		// OverflowException when the field is not a number in range.
		TLibs.StringUtil.Concat(fields[12]);
		System.Convert.ToByte(fields[12]);
		System.Convert.ToInt32(fields[12]);
		System.Convert.ToByte(fields[12]);
	}

	private static string GetImage(TLibs.TConnection connection,string source,System.Collections.Specialized.NameValueCollection query)
	{
		return TWebApi.TWebUtil.WImage.GetImage(ref TWebApi.TWebUtil.WImage.GetRequest(connection,source,query).ImageId);
	}


	private static string CheckImageSource(TLibs.TConnection connection,string source,System.Collections.Specialized.NameValueCollection query)
	{
		// The query's session value appears only in the error message; the check runs on the
		// decrypted source.
		string session=query["session"];
		string decoded
			=TWebApi.TWebUtil.WImage.Decrypt(source);
		// A FailLogon result throws a GeneralException; any other result returns the decrypted
		// source.
		if(TWebApi.TWebUtil.WMembership.ChkSession(decoded)==TLibs.LogicalBase.FailLogon)
			throw new TLibs.GeneralException(string.Concat("Invalid image_gsource, session= ",session));
		return decoded;
	}
}
