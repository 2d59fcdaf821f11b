#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;

namespace Ralnomex.Remote {
  public static class RalnomexRemoteReflection {

    #region Descriptor
    /// <summary>File descriptor for Ralnomex.Shared/Shared/Protos/Ralnomex.Remote.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    static RalnomexRemoteReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjNBc3RyYWV1cy5TaGFyZWQvU2hhcmVkL1Byb3Rvcy9Bc3RyYWV1cy5SZW1v",
            "dGUucHJvdG8SCEFzdHJhZXVzGh9nb29nbGUvcHJvdG9idWYvdGltZXN0YW1w",
            "LnByb3RvIg0KC1ZvaWRSZXF1ZXN0IhoKCVZvaWRSZXBseRINCgVlcnJvchgB",
            "IAEoCSIrCgpHZXRPU1JlcGx5Eg0KBWVycm9yGAEgASgJEg4KBnJlc3VsdBgC",
            "IAEoBSIxChBHZXRIb21lUGF0aFJlcGx5Eg0KBWVycm9yGAEgASgJEg4KBnJl",
            "c3VsdBgCIAEoCSImChZDcmVhdGVEaXJlY3RvcnlSZXF1ZXN0EgwKBHBhdGgY",
            "ASABKAkiJAoUR2V0UmVtb3RlSW5mb1JlcXVlc3QSDAoEcGF0aBgBIAEoCSIx",
            "ChJHZXRSZW1vdGVJbmZvUmVwbHkSDQoFZXJyb3IYASABKAkSDAoEZGF0YRgC",
            "IAEoDCJmChFVcGxvYWRGaWxlUmVxdWVzdBImCghtZXRhZGF0YRgBIAEoCzIS",
            "LkFzdHJhZXVzLk1ldGFEYXRhSAASHgoEZGF0YRgCIAEoCzIOLkFzdHJhZXVz",
            "LkRhdGFIAEIJCgdyZXF1ZXN0IhwKCE1ldGFEYXRhEhAKCGZpbGVOYW1lGAEg",
            "ASgJIhcKBERhdGESDwoHY29udGVudBgBIAEoDCJeChtTZXRGaWxlTGFzdFdy",
            "aXRlVGltZVJlcXVlc3QSDAoEcGF0aBgBIAEoCRIxCg1sYXN0V3JpdGVUaW1l",
            "GAIgASgLMhouZ29vZ2xlLnByb3RvYnVmLlRpbWVzdGFtcCJjCiBTZXREaXJl",
            "Y3RvcnlMYXN0V3JpdGVUaW1lUmVxdWVzdBIMCgRwYXRoGAEgASgJEjEKDWxh",
            "c3RXcml0ZVRpbWUYAiABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1w",
            "InEKDkV4ZWN1dGVSZXF1ZXN0EjIKDmV4ZWN1dGVDb21tYW5kGAEgASgLMhgu",
            "QXN0cmFldXMuRXhlY3V0ZUNvbW1hbmRIABIgCgVpbnB1dBgCIAEoCzIPLkFz",
            "dHJhZXVzLklucHV0SABCCQoHcmVxdWVzdCI2Cg5FeGVjdXRlQ29tbWFuZBIP",
            "Cgdjb21tYW5kGAEgASgJEhMKC3dvcmtpbmdQYXRoGAIgASgJIhUKBUlucHV0",
            "EgwKBGxpbmUYASABKAkiFgoGT3V0cHV0EgwKBGxpbmUYASABKAkiLgoNRXhl",
            "Y3V0ZVJlc3VsdBINCgVlcnJvchgBIAEoCRIOCgZyZXN1bHQYAiABKAUibwoM",
            "RXhlY3V0ZVJlcGx5EiIKBm91dHB1dBgBIAEoCzIQLkFzdHJhZXVzLk91dHB1",
            "dEgAEjAKDWV4ZWN1dGVSZXN1bHQYAiABKAsyFy5Bc3RyYWV1cy5FeGVjdXRl",
            "UmVzdWx0SABCCQoHcmVxdWVzdCIgChBSZW1vdmVEaXJSZXF1ZXN0EgwKBHBh",
            "dGgYASABKAkiIQoRUmVtb3ZlRmlsZVJlcXVlc3QSDAoEcGF0aBgBIAEoCTLM",
            "BQoGUmVtb3RlEjQKBUdldE9TEhUuQXN0cmFldXMuVm9pZFJlcXVlc3QaFC5B",
            "c3RyYWV1cy5HZXRPU1JlcGx5EkAKC0dldEhvbWVQYXRoEhUuQXN0cmFldXMu",
            "Vm9pZFJlcXVlc3QaGi5Bc3RyYWV1cy5HZXRIb21lUGF0aFJlcGx5EkgKD0Ny",
            "ZWF0ZURpcmVjdG9yeRIgLkFzdHJhZXVzLkNyZWF0ZURpcmVjdG9yeVJlcXVl",
            "c3QaEy5Bc3RyYWV1cy5Wb2lkUmVwbHkSTQoNR2V0UmVtb3RlSW5mbxIeLkFz",
            "dHJhZXVzLkdldFJlbW90ZUluZm9SZXF1ZXN0GhwuQXN0cmFldXMuR2V0UmVt",
            "b3RlSW5mb1JlcGx5EkAKClVwbG9hZEZpbGUSGy5Bc3RyYWV1cy5VcGxvYWRG",
            "aWxlUmVxdWVzdBoTLkFzdHJhZXVzLlZvaWRSZXBseSgBElIKFFNldEZpbGVM",
            "YXN0V3JpdGVUaW1lEiUuQXN0cmFldXMuU2V0RmlsZUxhc3RXcml0ZVRpbWVS",
            "ZXF1ZXN0GhMuQXN0cmFldXMuVm9pZFJlcGx5ElwKGVNldERpcmVjdG9yeUxh",
            "c3RXcml0ZVRpbWUSKi5Bc3RyYWV1cy5TZXREaXJlY3RvcnlMYXN0V3JpdGVU",
            "aW1lUmVxdWVzdBoTLkFzdHJhZXVzLlZvaWRSZXBseRI/CgdFeGVjdXRlEhgu",
            "QXN0cmFldXMuRXhlY3V0ZVJlcXVlc3QaFi5Bc3RyYWV1cy5FeGVjdXRlUmVw",
            "bHkoATABEjwKCVJlbW92ZURpchIaLkFzdHJhZXVzLlJlbW92ZURpclJlcXVl",
            "c3QaEy5Bc3RyYWV1cy5Wb2lkUmVwbHkSPgoKUmVtb3ZlRmlsZRIbLkFzdHJh",
            "ZXVzLlJlbW92ZUZpbGVSZXF1ZXN0GhMuQXN0cmFldXMuVm9pZFJlcGx5QhKq",
            "Ag9Bc3RyYWV1cy5SZW1vdGViBnByb3RvMw=="));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.VoidRequest), global::Ralnomex.Remote.VoidRequest.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.VoidReply), global::Ralnomex.Remote.VoidReply.Parser, new[]{ "Error" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.GetOSReply), global::Ralnomex.Remote.GetOSReply.Parser, new[]{ "Error", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.GetHomePathReply), global::Ralnomex.Remote.GetHomePathReply.Parser, new[]{ "Error", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.CreateDirectoryRequest), global::Ralnomex.Remote.CreateDirectoryRequest.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.GetRemoteInfoRequest), global::Ralnomex.Remote.GetRemoteInfoRequest.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.GetRemoteInfoReply), global::Ralnomex.Remote.GetRemoteInfoReply.Parser, new[]{ "Error", "Data" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.UploadFileRequest), global::Ralnomex.Remote.UploadFileRequest.Parser, new[]{ "Metadata", "Data" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.MetaData), global::Ralnomex.Remote.MetaData.Parser, new[]{ "FileName" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.Data), global::Ralnomex.Remote.Data.Parser, new[]{ "Content" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.SetFileLastWriteTimeRequest), global::Ralnomex.Remote.SetFileLastWriteTimeRequest.Parser, new[]{ "Path", "LastWriteTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.SetDirectoryLastWriteTimeRequest), global::Ralnomex.Remote.SetDirectoryLastWriteTimeRequest.Parser, new[]{ "Path", "LastWriteTime" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.ExecuteRequest), global::Ralnomex.Remote.ExecuteRequest.Parser, new[]{ "ExecuteCommand", "Input" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.ExecuteCommand), global::Ralnomex.Remote.ExecuteCommand.Parser, new[]{ "Command", "WorkingPath" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.Input), global::Ralnomex.Remote.Input.Parser, new[]{ "Line" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.Output), global::Ralnomex.Remote.Output.Parser, new[]{ "Line" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.ExecuteResult), global::Ralnomex.Remote.ExecuteResult.Parser, new[]{ "Error", "Result" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.ExecuteReply), global::Ralnomex.Remote.ExecuteReply.Parser, new[]{ "Output", "ExecuteResult" }, new[]{ "Request" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.RemoveDirRequest), global::Ralnomex.Remote.RemoveDirRequest.Parser, new[]{ "Path" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Ralnomex.Remote.RemoveFileRequest), global::Ralnomex.Remote.RemoveFileRequest.Parser, new[]{ "Path" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
#endregion Designer generated code
