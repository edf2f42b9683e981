/*
 * Validation throws unless the backend is a bare HTTPS origin on port 443 with root path and both
 * GUIDs are non-empty.
 */
namespace Brarafen.Core;
public sealed record OperationsEnrollment(Uri Backend, Guid Organization, Guid Device)
{ public void Validate()
  { if(!Backend.IsAbsoluteUri||Backend.Scheme!=Uri.UriSchemeHttps||Backend.UserInfo.Length!=0||Backend.Query.Length!=0||Backend.Fragment.Length!=0||Backend.AbsolutePath!="/"||Backend.Port!=443||Organization==Guid.Empty||Device==Guid.Empty)throw new InvalidDataException("Invalid Operations enrollment");}}
