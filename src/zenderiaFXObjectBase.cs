namespace weltador
{
	/// <summary>
	/// エミッターやパーティクルを同梱させていきたいクラス。
	/// </summary>
	public class zenderiaFXObjectBase
	{
		/// <summary>
		/// Shared placeholder instance whose members do nothing.
		/// </summary>
		protected static zenderiaFXObjectBase INVALID = new zenderiaFXObjectBase();
		/// <summary>
		/// On a child sample: sizes its shared mesh for the children of num parents.
		/// </summary>
		/// <param name="num"></param>
		public virtual void CSI(int num) {}
		/// <summary>
		/// On a child sample, each frame before its children write: the shared mesh starts empty.
		/// </summary>
		public virtual void CSU() {}
		/// <summary>
		/// On a child sample: draws what its children wrote this frame.
		/// </summary>
		public virtual void CSA() {}
		/// <summary>
		/// On a child sample: a new child for a parent particle of life ptcl_life.
		/// </summary>
		/// <param name="ptcl_life"></param>
		/// <returns></returns>
		public virtual zenderiaFXObject CI(float ptcl_life)
		{
			// Base returns null, meaning no child was made.
			return null;
		}
		/// <summary>
		/// Updates a child held in its parent particle's slot.
		/// </summary>
		/// <param name="elapsed_frame"></param>
		/// <returns>false hands the child to the root's list.</returns>
		public virtual bool CUD(float elapsed_frame)
		{
			return false;
		}
		/// <summary>
		/// Updates a child that runs on its own in the root's list.
		/// </summary>
		/// <param name="elapsed_frame"></param>
		/// <returns>false takes the child out of the list.</returns>
		public virtual bool CUI(float elapsed_frame)
		{
			return false;
		}
		/// <summary>
		/// Writes a child's quads into its sample's shared mesh.
		/// </summary>
		public virtual void CA() {}
	};

}
