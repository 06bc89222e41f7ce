/*
 * Adapts the Crestron HTTP client to an abstract request/response pair. Constructing a request
 * copies the URL, method, body, credentials and headers from an HTTPReq onto a new client request.
 * send sets the client timeout, dispatches, and wraps the result in a response. An
 * HTTPCrestronException thrown during dispatch still yields a response if it carries one. The
 * response reads status and headers at once and reads content lazily, decoding text with the
 * charset named in Content-Type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using System.Net;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.CrestronSockets;

namespace Janus.Comms
{
  class HTTPCrestronException : Exception
  {
    public ICrestronClientResponse Response { get; private set; }
    /// <summary>
    /// The message comes from the inner exception, and the response travels with it so send can
    /// still return it.
    /// </summary>
    public HTTPCrestronException(ICrestronClientResponse response, Exception innerException) : base(innerException.Message, innerException)
    {
      this.Response = response;
    }
  }

  public abstract class HTTPCommsRequest
  {
    public readonly HTTPReq Request;

    public abstract HTTPCommsResponse send(int timeout);

    public HTTPCommsRequest(HTTPReq request)
    {
      this.Request = request;
    }
  }

  class HTTPCrestronRequest : HTTPCommsRequest
  {

    private PrintDebug _debug;
    private ICrestronClient _client;
    private ICrestronClientRequest _request;

    public HTTPCrestronRequest(PrintDebug debug, string username, string password, ICrestronClient client, HTTPReq request) : base(request)
    {
      _debug = debug;
      _client = client;
			_client.TimeoutEnabled = true;
      _request = client.NewRequest();

			// Parse and set the URL
			//
      _request.Url = new UrlParser(request.Url);
				_debug("HTTPCrestronRequest - Parsed URL = " + _request.Url);

			// Attach any request body as bytes or a string
			//
      _request.RequestType = request.Method;
      // Bytes take precedence over Body, and if both are null no content is attached.
      if (request.Bytes != null) _request.ContentBytes = request.Bytes;
      else if (request.Body != null) _request.ContentString = request.Body;

			// Add authentication
			//
      if (username != null && password != null && !request.Headers.ContainsKey("Authorization"))
      {
        // Credentials are set only when both are given and the caller supplied no Authorization
        // header. Otherwise they are cleared, so nothing assigned earlier on this client is sent.
        _client.UserName = username;
        _client.Password = password;
      }
      else
      {
        _client.UserName = null;
        _client.Password = null;
      }

			// Add any headers from the caller
			//
			_debug("Request headers:");
        foreach (KeyValuePair<string, string> header in request.Headers)
				{
				_debug("Adding header: " + header.Key + ": " + header.Value);

				if (header.Key == "User-Agent")               client.UserAgent = header.Value;
        else if (header.Key == "Content-Type")        _request.ContentType = header.Value;
        else if (header.Key == "KeepAlive")             client.KeepAlive = header.Value == "true";
				else if (header.Key == "Accept")                client.Accept = header.Value;
        _request.SetHeaderValue(header.Key, header.Value);
      }
    }

    public override HTTPCommsResponse send(int timeout)
    {
      ICrestronClientResponse resp;
      try {
        // Converts milliseconds to whole seconds, rounding to nearest: 1500 gives 2 and 1499 gives
        // 1, while 400 gives 0. A timeout of zero or less uses 60 seconds.
        if (timeout > 0) _client.Timeout = (timeout + 500) / 1000;
        else _client.Timeout = 60;
      
				resp = _client.Dispatch(_request);
      }
      catch (HTTPCrestronException ex) {
        // An error response is returned like a normal one, so the caller inspects StatusCode. Only
        // when there is no response is an HTTPCommsException thrown, and other exceptions
        // propagate unchanged.
        resp = ex.Response;
        if (resp == null) throw new HTTPCommsException(null, ex.InnerException);
      }
      return new HTTPCrestronResponse(_debug, this, resp);
    }
  }

  public abstract class HTTPCommsResponse : HTTPResp
  {
    public readonly HTTPCommsRequest CommsRequest;
    public HTTPReq Request { get { return CommsRequest.Request; } }
    public int StatusCode { get; protected set; }
    public string StatusMessage { get; protected set; }
    public Dictionary<string, string> Headers { get; protected set; }

    public abstract byte[] getBytes();
    public abstract string getBody();

    public HTTPCommsResponse(HTTPCommsRequest request)
    {
      this.CommsRequest = request;
      // Starts empty, so a subclass can fill it in its constructor.
      this.Headers = new Dictionary<string, string>();
    }
  }

  class HTTPCrestronResponse : HTTPCommsResponse
  {
    protected PrintDebug _debug;
    protected ICrestronClientResponse _httpResp;
    protected byte[] _bytes;
    protected string _body;

    public HTTPCrestronResponse(PrintDebug debug, HTTPCommsRequest req, ICrestronClientResponse httpResp) : base(req)
    {
      _debug = debug;
      _httpResp = httpResp;
      StatusCode = httpResp.Code;
      // StatusMessage holds the response's first header line, not a parsed reason phrase.
      StatusMessage = httpResp.FirstHeader;
      httpResp.GetHeaders(Headers);
    }

    public override byte[] getBytes()
    {
      // The content bytes are cached and shared with getBody, so they are read from the response
      // only once.
      if (_bytes == null) _bytes = _httpResp.ContentBytes;
      return _bytes;
    }

    public override string getBody()
    {
			// String format requested
			//
      if (_body == null)
			{
        if (_bytes == null) _bytes = _httpResp.ContentBytes;
        if (_bytes != null)
				{
          Encoding enc = Comms.BYTE_ENCODING;
          string contentType;
          // Dictionary lookup is case-sensitive, so only these three spellings are found. A key
          // such as "CONTENT-TYPE" leaves the default encoding in place.
          if (Headers.TryGetValue("Content-Type", out contentType) || Headers.TryGetValue("Content-type", out contentType) || Headers.TryGetValue("content-type", out contentType))
					{
            Match match = Regex.Match(contentType, @"charset\s*=\s*([^;]+)");
            if (match.Success)
						{
              string encodingName = match.Groups[1].Value;
              match = Regex.Match(encodingName, @"^utf([0-9]+)$", RegexOptions.IgnoreCase);
              // A name like "UTF8" becomes "utf-8" here. A name that GetEncoding rejects is
              // logged, and Comms.BYTE_ENCODING stays in use.
              if (match.Success) encodingName = @"utf-" + match.Groups[1].Value;
              try { enc = Encoding.GetEncoding(encodingName); }
              catch (Exception) { _debug("Unsupported encoding: " + encodingName); }
            }
          }

          try
					{ 
						// If decoding fails, or there were no bytes, _body stays null and is
						// returned as null. The next call then tries again.
						_body = enc.GetString(_bytes, 0, _bytes.Length); 
					}
          catch (Exception ex)
					{ _debug("Unable to decode data: " + ex.ToString()); 
					}
        }
      }

      return _body;
    }
  }
}
