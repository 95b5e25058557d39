namespace DalneRa.Properties;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
internal class Resources
{
	private static global::System.Resources.ResourceManager resourceMan;

	private static global::System.Globalization.CultureInfo resourceCulture;

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal static global::System.Resources.ResourceManager ResourceManager
	{
		get
		{
			if (global::DalneRa.Properties.Resources.resourceMan == null)
			{
				global::System.Resources.ResourceManager resourceManager = new global::System.Resources.ResourceManager("DalneRa.Properties.Resources", typeof(global::DalneRa.Properties.Resources).Assembly);
				global::DalneRa.Properties.Resources.resourceMan = resourceManager;
			}
			return global::DalneRa.Properties.Resources.resourceMan;
		}
	}

	[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
	internal static global::System.Globalization.CultureInfo Culture
	{
		get
		{
			return global::DalneRa.Properties.Resources.resourceCulture;
		}
		set
		{
			global::DalneRa.Properties.Resources.resourceCulture = value;
		}
	}

	internal static byte[] Cacert
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("Cacert", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_de
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_de", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_en
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_en", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_es
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_es", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_fr
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_fr", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_it
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_it", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_ja
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_ja", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_ko
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_ko", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_nl
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_nl", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal static byte[] messages_zh
	{
		get
		{
			object @object = global::DalneRa.Properties.Resources.ResourceManager.GetObject("messages_zh", global::DalneRa.Properties.Resources.resourceCulture);
			return (byte[])@object;
		}
	}

	internal Resources()
	{
	}
}
