/*
 * A client proxy for a SOAP web service, built on SoapHttpClientProtocol, plus the data classes
 * its replies are deserialized into. Each operation has a blocking method that passes its
 * arguments to Invoke and casts the first result element. Each also has a Begin/End pair that does
 * the same asynchronously, with End returning the cast result. The constructor sets the service
 * address, and it can be replaced through Url before a call.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Web.Services.Protocols;
using System.ComponentModel;
using System.Web.Services;

namespace VELRENIA.SmileSvc.Gorgeous {

/// <summary>
/// DebuggerStepThrough makes the debugger step over these members. The binding attribute names the
/// SOAP binding and the namespace every operation belongs to. The XmlInclude attributes let the
/// serializer recognise FileData and PostCode elements inside object arrays.
/// </summary>
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="WSSoap", Namespace="http://www.clinicsoftware.example/")]
[System.Xml.Serialization.XmlIncludeAttribute(typeof(FileData))]
[System.Xml.Serialization.XmlIncludeAttribute(typeof(PostCode))]
public class WS : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    /// <summary>
    /// Url is read when each call is made, so setting it after construction redirects later
    /// requests.
    /// </summary>
    public WS() {
        this.Url = "http://smileserver.example:1863/Service/ws.asmx";
    }

    /// <summary>
    /// Document/literal wrapped style sends the arguments inside an element named after the
    /// operation, in the given namespace. Operation names, namespaces and parameter names must
    /// therefore match the service exactly.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.clinicsoftware.example/ExceptionSubmit", RequestNamespace="http://www.clinicsoftware.example/", ResponseNamespace="http://www.clinicsoftware.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public bool ExceptionSubmit(string Text, int ClientID, int AppID) {
        // Invoke finds this method by name and maps the array to its parameters in order. A SOAP
        // fault surfaces as a SoapException, and results[0] holds the return value.
        object[] results = this.Invoke("ExceptionSubmit", new object[] {
                    Text,
                    ClientID,
                    AppID});
        return ((bool)(results[0]));
    }
    
    /// <summary>
    /// Starts the same request without blocking. The callback runs when the reply arrives and
    /// should pass the returned handle to EndExceptionSubmit.
    /// </summary>
    public System.IAsyncResult BeginExceptionSubmit(string Text, int ClientID, int AppID, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("ExceptionSubmit", new object[] {
                    Text,
                    ClientID,
                    AppID}, callback, asyncState);
    }
    
    /// <summary>
    /// EndInvoke waits for the reply if needed and rethrows any error from the request before the
    /// result is cast.
    /// </summary>
    public bool EndExceptionSubmit(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((bool)(results[0]));
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.clinicsoftware.example/GetAppInfo", RequestNamespace="http://www.clinicsoftware.example/", ResponseNamespace="http://www.clinicsoftware.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public AppInfo GetAppInfo(int ClientID, int AppID) {
        // The XML serializer builds the AppInfo; its Files array arrives as object[], so each
        // element must be cast.
        object[] results = this.Invoke("GetAppInfo", new object[] {
                    ClientID,
                    AppID});
        return ((AppInfo)(results[0]));
    }
    
    public System.IAsyncResult BeginGetAppInfo(int ClientID, int AppID, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("GetAppInfo", new object[] {
                    ClientID,
                    AppID}, callback, asyncState);
    }
    
    public AppInfo EndGetAppInfo(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((AppInfo)(results[0]));
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.clinicsoftware.example/SendSMS", RequestNamespace="http://www.clinicsoftware.example/", ResponseNamespace="http://www.clinicsoftware.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SendSMS(string RegoCode, string Mobile, string Message) {
        object[] results = this.Invoke("SendSMS", new object[] {
                    RegoCode,
                    Mobile,
                    Message});
        return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSendSMS(string RegoCode, string Mobile, string Message, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("SendSMS", new object[] {
                    RegoCode,
                    Mobile,
                    Message}, callback, asyncState);
    }
    
    public int EndSendSMS(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((int)(results[0]));
    }
    
    /// <summary>
    /// The only difference from SendSMS is a fourth argument, ReplyEmail, sent after Message.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.clinicsoftware.example/SendSMS2", RequestNamespace="http://www.clinicsoftware.example/", ResponseNamespace="http://www.clinicsoftware.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int SendSMS2(string RegoCode, string Mobile, string Message, string ReplyEmail) {
        object[] results = this.Invoke("SendSMS2", new object[] {
                    RegoCode,
                    Mobile,
                    Message,
                    ReplyEmail});
        return ((int)(results[0]));
    }
    
    public System.IAsyncResult BeginSendSMS2(string RegoCode, string Mobile, string Message, string ReplyEmail, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("SendSMS2", new object[] {
                    RegoCode,
                    Mobile,
                    Message,
                    ReplyEmail}, callback, asyncState);
    }
    
    public int EndSendSMS2(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((int)(results[0]));
    }
    
    /// <summary>
    /// Like AppInfo.Files, the returned PostCodes array holds objects that callers must cast to
    /// their concrete type.
    /// </summary>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.clinicsoftware.example/GetPostCodeList", RequestNamespace="http://www.clinicsoftware.example/", ResponseNamespace="http://www.clinicsoftware.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public PostCodeInfo GetPostCodeList(string RegoCode, int CurrentVersion) {
        object[] results = this.Invoke("GetPostCodeList", new object[] {
                    RegoCode,
                    CurrentVersion});
        return ((PostCodeInfo)(results[0]));
    }
    
    public System.IAsyncResult BeginGetPostCodeList(string RegoCode, int CurrentVersion, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("GetPostCodeList", new object[] {
                    RegoCode,
                    CurrentVersion}, callback, asyncState);
    }
    
    public PostCodeInfo EndGetPostCodeList(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((PostCodeInfo)(results[0]));
    }
}

/// <summary>
/// Public fields without attributes map to XML elements named after the fields, so renaming a field
/// stops it matching the service's replies.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.clinicsoftware.example/")]
public class AppInfo {

    public bool Authorised;

    public object[] Files;
}

/// <summary>
/// Serialized field by field under the service namespace. An element missing from a reply leaves
/// its field at the type's default value.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.clinicsoftware.example/")]
public class FileData {

    public int ID;

    public string Name;

    public int FileMajorPart;

    public int FileMinorPart;

    public int FileBuildPart;

    public int FilePrivatePart;

    public int CRC;

    public System.DateTime FileDate;

    public int Length;

    public bool IsMainExe;

    public bool IsSystemFile;
}

/// <summary>
/// Follows the same mapping as FileData: field names are the wire names. The client's XmlInclude
/// list names this type, so it can appear inside object arrays.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.clinicsoftware.example/")]
public class PostCode {

    public int ID;

    public string PostCodeName;

    public string Suburb;

    public string StateCode;

    public string StateName;

    public string Category;

    public bool Deleted;

    public int Version;
}

/// <summary>
/// PostCodes is typed object[], so its elements keep the concrete types the serializer recognised.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.clinicsoftware.example/")]
public class PostCodeInfo {

    public int CurrentVersion;

    public object[] PostCodes;
}
}
