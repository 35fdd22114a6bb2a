/*
 * Declares the service's web operations, which CustomerService implements. Each is an HTTP GET
 * whose URI template path segments bind by name to the method's string parameters, and each
 * replies with a single string.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace PSMService
{
    [ServiceContract]
    public interface ICustomerService
    {
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/Test/")]
        string Test();

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetUserByID/{UserID}/")]
        string GetUserByID(string UserID);

        /// <summary>
        /// Served at "/GetTableList/", a route whose name differs from the method name.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetTableList/")]
        string GetListOfTables();

        /// <summary>
        /// The whole query travels as one path segment, and the template has no trailing slash.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetList/{Query}")]
        string GetList(string Query);

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetDataTable/{TableName}/")]
        string GetDataTable(string TableName);

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetDataSet/{TableName}/")]
        string GetDataSet(string TableName);

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/GetDicFieldNames/{TableName}/")]
        string GetDicFieldNames(string TableName);

        /// <summary>
        /// Login and password come from consecutive path segments, e.g. /Login/user1/pass1/.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/Login/{Login}/{Password}/")]
        string Login(string Login, string Password);

        /// <summary>
        /// Replies with the affected-row count or with the "false: " text, either one as the reply
        /// string.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/ExecuteNonQuery/{Query}/")]
        string ExecuteNonQuery(string Query);

        [OperationContract]
        [WebInvoke(Method = "GET", RequestFormat = WebMessageFormat.Json, UriTemplate = "/ExecuteScalar/{Query}/")]
        string ExecuteScalar(string Query);
    }
}
