/*
 * Parses a URL string into a scheme, path parts and case-insensitive query values, and builds
 * changed copies. The constructor normalises the text, lets Uri parse it, stores host and decoded
 * segments in Parts and fills Values through ParseQueryString. SetValue rebuilds a URL string from
 * these and parses it into a new ParsedUrl, leaving this one unchanged. Text that Uri rejects
 * gives a null Scheme and no parts or values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace TalroNix.OnePassword.Framework {
	public class ParsedUrl {
		public readonly List<string> Parts= new List<string>();
		/// <summary>
		/// Keys ignore case, so ?ID=1 and ?id=1 are one value; a later duplicate overwrites an
		/// earlier one.
		/// </summary>
		public readonly Dictionary<string,string> Values= new Dictionary<string,string>( StringComparer.OrdinalIgnoreCase );
		public ParsedUrl( string url ) {
			Original= url??"";
			var chars= Original.ToCharArray();
			for( int i= 0; i<chars.Length; ++i ) {
				if( '?' == chars[i] ) break;
				if( '&' != chars[i] ) continue;
				chars[i]= '?';
				Original= new string(chars);
				break;
			}
			Uri uri;
			if( Uri.TryCreate( Original, UriKind.Absolute, out uri ) ) {
				Scheme= uri.Scheme;
				Parts.Add( uri.Host );
				if( null != uri.Segments ) { 
					// Segments keep trailing slashes; trimming them drops the root '/' entry, so
					// path /a/b%20c/ adds "a" and "b c".
					Parts.AddRange( uri.Segments.Select((segment)=>new {
							part=segment,
							trimmed= segment.TrimEnd('/'),
					}).Where( a=>a.trimmed.Length>0).Select((a)=>WebUtility.UrlDecode(a.trimmed)) );
				}
				if( !string.IsNullOrEmpty( uri.Query ) ) {
					ParseQueryString( uri.Query );
				}
			} else {
				Scheme= null;
			}
		}
		private readonly string Original;
		public string Scheme { get; }
		public int PartsCount {
			get => Parts.Count;
		}
		public string GetPart( int index ) {
			return ( 0 > index || index >= Parts.Count ) ? null : Parts[index];
		}
		/// <summary>
		/// Null when the name is absent; a name given without '=' yields an empty string, not null.
		/// </summary>
		public string GetValue( string name ) {
			return Values.GetValueOrDefault( name );
		}
		public void VisitString( string name, Action<string> visit, bool includeNull= false ) {
			string value= GetValue( name );
			if( null == value && !includeNull ) return;
			visit( value );
		}
		/// <summary>
		/// Missing or non-numeric values fall back to defaultValue, or skip visit when none is
		/// given; ?n=x with default 3 visits 3.
		/// </summary>
		public void VisitInt( string name, Action<int> visit, int? defaultValue= null ) {
			int value;
			if( !int.TryParse( GetValue( name )??"", out value ) ) {
				if( defaultValue.HasValue ) value= defaultValue.Value;
				else return;
			}
			visit( value );
		}
		/// <summary>
		/// Matching ignores case and keeps the stored key's spelling; a null value drops the
		/// argument, an empty one writes only its name, and an absent one is appended: ?id=5 plus
		/// mode=edit gives ?id=5&amp;mode=edit.
		/// </summary>
		public ParsedUrl SetValue( string argument, string value ) {
			var sb= new StringBuilder(Scheme);
			sb.Append("://");
			Uri uri;
			// The host is replaced by uri.Authority so a non-default port survives.
			sb.Append(string.Join("/", Uri.TryCreate( Original, UriKind.Absolute, out uri ) && Parts.Count > 0 ? new[]{ uri.Authority }.Concat( Parts.Skip(1) ) : Parts));
			int vi= 0;
			foreach( var item in Values ) {
				if( 0 == vi ) {
					sb.Append("?");
				} else {
					sb.Append("&");
				}
				if( string.Equals(item.Key, argument, StringComparison.OrdinalIgnoreCase) ) {
					if( null != value ) {
						sb.Append(item.Key);
						if( value.Length > 0 ) {
							sb.Append("=");
							sb.Append(WebUtility.UrlEncode(value));
						}
					}
					vi= -1;
				} else {
					sb.Append(item.Key);
					if( (item.Value?.Length??0) > 0 ) {
						sb.Append("=");
						sb.Append(WebUtility.UrlEncode(item.Value));
					}
					if( vi>=0 ) ++vi;
				}
			}
			if( 0 <= vi && null != value ) {
				sb.Append(0==vi? "?" : "&");
				sb.Append(argument);
				if( value.Length > 0 ) {
					sb.Append("=");
					sb.Append(WebUtility.UrlEncode(value));
				}
			}
			return new ParsedUrl(sb.ToString());
		}
		public override string ToString() {
			return Original;
		}
		/// <summary>
		/// Splits on '&amp;' and at the first '=' only, so a=b=c maps a to "b=c"; names and values
		/// are URL-decoded.
		/// </summary>
		private void ParseQueryString( string queryString ) {
			if( queryString.StartsWith("?") ) queryString= queryString.Remove(0,1);
			int count= queryString?.Length ?? 0;
			for( int off= 0; off < count; ) {
				int offs= off;
				int offe= -1;
				while( off < count ) {
					char ch= queryString[off];
					if( '=' == ch ) {
						if( offe < 0 ) offe= off;
					} else if( '&' == ch ) {
						break;
					}
					++off;
				}
				string name;
				string value;
				if( 0 > offe ) {
					name= queryString.Substring( offs, off-offs );
					value= null;
				} else {
					name= queryString.Substring( offs, offe-offs );
					value= queryString.Substring( offe+1, off-offe-1 );
				}
                Values[ WebUtility.UrlDecode( name??"" ) ]= WebUtility.UrlDecode( value??"" );
                ++off;
			}
		}
	}
}
