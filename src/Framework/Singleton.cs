/*
 * Lazily creates one shared T instance on first access to One.
 */
namespace TalroNix.OnePassword.Framework {
	public class Singleton<T> where T : new() {
		private static T _One;
		public static T One {
			get {
				if( null == _One ) {
					_One= new T();
				}
				return _One;
			}
		}
	}
}
